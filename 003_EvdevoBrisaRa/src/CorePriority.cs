/*
 * Five priority levels, ordered from Lowest (zero) up to Highest (four).
 */
namespace Evdevo.BrisaRa
{
    public enum CorePriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest
    }
}
