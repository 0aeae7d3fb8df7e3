using System.ServiceModel;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The client side of ISessionManager: the contract plus the channel's open, close and abort.
    /// </summary>
    public interface ISessionManagerChannel : ISessionManager, IClientChannel
    {
    }
}
