/*
 * Precedence of a resource pack: Default (zero) or Override.
 */
namespace Evdevo.BrisaRa
{
    public enum ResourcePackPrecedence
    {
        Default,
        Override
    }
}
