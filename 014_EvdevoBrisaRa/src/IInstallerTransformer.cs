namespace Evdevo.BrisaRa
{
    using System;

    /// <summary>
    /// Edits an installer package one statement at a time; the edits are kept when it is disposed.
    /// </summary>
    public interface IInstallerTransformer : IDisposable
    {
        void Transform(InstallerTransformStatement transformStatement);
    }
}
