/*
 * Source of prepared messages, which it announces through the MessageReady event.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface IMessagePreparer
    {
        event EventHandler<MessageEventArgs> MessageReady;
    }
}
