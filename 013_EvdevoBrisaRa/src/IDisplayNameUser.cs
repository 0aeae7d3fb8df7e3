/*
 * Contract for an object exposing a settable UserDisplayName string.
 */
namespace Evdevo.BrisaRa
{
    public interface IDisplayNameUser
    {
        string UserDisplayName { get; set; }
    }
}
