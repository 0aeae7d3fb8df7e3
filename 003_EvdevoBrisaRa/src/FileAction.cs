namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Members are not in declaration order of value: RunElevated is 4 and RunSilentElevated 2, so
    /// the byte value, not position, is what gets stored or sent.
    /// </summary>
    public enum FileAction : byte
    {
        Transfer,
        Run,
        RunElevated = 4,
        RunSilentElevated = 2,
        AddToToolbox = 3,
        // Toolbox operations on the other side.
        CreateOrOverwrite = 5,
        Delete = 6
    }
}
