/*
 * Processes cursor messages and exposes a cursor object with its position.
 */
namespace Evdevo.BrisaRa
{
    public interface ICursorMessageProcessor : IMessageProcessor<CursorMessage>
    {
        object Cursor { get; }
        CorePoint Position { get; }
    }
}
