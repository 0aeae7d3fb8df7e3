/*
 * Handles one message of type T and returns a bool result.
 */
namespace Evdevo.BrisaRa
{
    public interface IMessageProcessor<T>
    {
        bool ProcessMessage(T message);
    }
}
