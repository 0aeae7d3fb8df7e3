/*
 * Something abortable, which reports through CanAbort whether Abort can be used now.
 */
namespace Evdevo.BrisaRa
{
    public interface IAbortable
    {
        bool CanAbort { get; }
        void Abort();
    }
}
