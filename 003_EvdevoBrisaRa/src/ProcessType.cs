/*
 * Role of a process: host, guest or attended, with Unknown at zero as the default value.
 */
namespace Evdevo.BrisaRa
{
    public enum ProcessType
    {
        Unknown,
        Host,
        Guest,
        Attended
    }
}
