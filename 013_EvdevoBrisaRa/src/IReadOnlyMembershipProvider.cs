namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Marks a membership provider whose accounts can't be created, changed or deleted here.
    /// </summary>
    public interface IReadOnlyMembershipProvider
    {
    }
}
