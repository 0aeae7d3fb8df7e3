/*
 * Event arguments wrapping a single message object, typed as object so any message class can be
 * passed.
 */
using System;
namespace Evdevo.BrisaRa {
    public class MessageEventArgs : EventArgs {
        public MessageEventArgs(object message)
        {
            this.Message = message.AssertArgumentNonNull();
        }
        public object Message { get; private set; }
    }
}
