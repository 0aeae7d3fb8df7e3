/*
 * Routes a message of type T onward and returns nothing.
 */
namespace Evdevo.BrisaRa
{
    public interface IMessageRouter<T>
    {
        void RouteMessage(T message);
    }
}
