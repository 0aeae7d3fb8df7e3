/*
 * Streams a remote file into memory by message. OpenReadStream registers a stream for the file ID
 * and asks for data. ProcessMessage hands arriving data to that stream's queue, and Read takes
 * bytes from the queue while asking for more, so the sender keeps about 100000 bytes ahead of the
 * reader. The streams dictionary is guarded by syncLock. Each stream's own queue lock guards its
 * queue, its counts and its disposed marker.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evdevo.BrisaRa
{
  public class VirtualFileReceiver : IMessagePreparer
  {
    /// <summary>
    /// Open streams by file ID. The dictionary is created on the first OpenReadStream, and a stream
    /// leaves it when its Dispose releases it.
    /// </summary>
    Dictionary<Int32, Stream> streams;
    // Streams are opened and disposed on reader threads while their data comes on the message
    // thread.
    readonly Object syncLock = new Object();
    EventHandler<MessageEventArgs> messageReady;

    /// <summary>
    /// Closes the local stream first and then raises the release message, which makes the sender
    /// close its file and forget the ID.
    /// </summary>
    public void ReleaseFile(Int32 id)
    {
      TryDisposeStream(id);

      Extensions.RaiseEvent(this, messageReady, new MessageEventArgs(
        new ReleaseVirtualFileMessage
        {
          ID = id
        })
      );
    }

    public System.IO.Stream OpenReadStream(Int32 id)
    {
      // A stream already open for this ID is closed before the new one is added, so the new stream
      // starts from byte zero.
      TryDisposeStream(id);

      var stream = new Stream(this, id);

      lock (syncLock)
      {
        if (streams == null)
          streams = new Dictionary<Int32, Stream>();

        streams.Add(id, stream);
      }

      // Asks for the first 100000 bytes before any Read is made, once the stream is there to take
      // them: data that comes for an ID with no stream is dropped.
      RequestPosition(id, stream.NewPositionToRequest);

      return stream;
    }

    void TryDisposeStream(Int32 fileID)
    {
      Stream stream = null;
      // Only the lookup runs under the lock; Dispose runs afterwards and takes the lock again
      // through RemoveStream.
      lock (syncLock)
        if (streams == null || !streams.TryGetValue(fileID, out stream))
          return;

      stream.DisposeQuietly();
    }

    void RemoveStream(Int32 fileID)
    {
      lock (syncLock)
        if (streams != null)
          streams.Remove(fileID);
    }

    void RequestPosition(Int32 fileID, Int32 position)
    {
      Extensions.RaiseEvent(this, messageReady, new MessageEventArgs(
        new RequestVirtualFileDataMessage
        {
          ID = fileID,
          RequestedPosition = position
        })
      );
    }

    public void ProcessMessage(VirtualFileDataMessage virtualFileDataMessage)
    {
      Stream stream = null;
      lock (syncLock)
        if (!streams.TryGetValue(virtualFileDataMessage.ID, out stream))
          return;

      // Write copies the bytes, so the stream does not keep the message's buffer.
      stream.Write(virtualFileDataMessage.Data.Array, virtualFileDataMessage.Data.Offset, virtualFileDataMessage.Data.Count);
    }

    public event EventHandler<MessageEventArgs> MessageReady
    {
      add { messageReady += value; }
      remove { messageReady -= value; }
    }

    class Stream
      : UnseekableStream
    {
      VirtualFileReceiver receiver;
      Int32 iD;
      Queue<Entry> queue;
      /// <summary>
      /// Bytes received but not yet read.
      /// </summary>
      Int32 bytesAvailable;
      /// <summary>
      /// Total bytes received so far, not bytes read; it is -1 once the stream is disposed.
      /// </summary>
      Int32 position;

      public Stream(VirtualFileReceiver receiver, Int32 id)
      {
        this.receiver = receiver.AssertArgumentNonNull();
        ID = id;

        queue = new Queue<Entry>();
      }

      protected override void Dispose(Boolean disposing)
      {
        base.Dispose(disposing);

        // Set under the queue's lock, so a Write that comes at the same time does not count it
        // back up.
        Boolean released;
        lock (queue)
          released = Extensions.SetValue(ref position, -1);

        if (released)
        {
          // A request for position 0 makes the sender close its open file stream but keep the file
          // registered.
          receiver.RequestPosition(ID, 0);
          receiver.RemoveStream(ID);
        }
      }

      public Int32 ID
      {
        get { return iD; }
        private set { iD = value; }
      }

      public override Int64 Position
      {
        get { return position; }
        set { throw new NotSupportedException(); }
      }

      public Int32 NewPositionToRequest
      {
        // This equals bytes read plus 100000. For example, with 100000 bytes received and 40000
        // still unread, it requests 160000, and the sender answers with the next 60000 bytes.
        get { return position + 100000 - bytesAvailable; }
      }

      public override void Flush()
      {
      }

      public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
      {
        if (position == -1)
          throw new ObjectDisposedException(GetType().Name);

        // With nothing buffered, the request goes out before the wait, so the wait has data to
        // wait for.
        if (bytesAvailable == 0)
          receiver.RequestPosition(ID, NewPositionToRequest);

        var result = 0;

        lock (queue)
        {
          if (queue.Count == 0)
          {
            // Write pulses the queue when data comes; without data for 10 seconds the read fails.
            if (!Monitor.Wait(queue, 10000))
              throw new TimeoutException("Timeout waiting for virtual file read.");
          }

          var entry = queue.Peek();

          bytesAvailable -= result = Math.Min(entry.ArraySegment.Count, count);

          Buffer.BlockCopy(entry.ArraySegment.Array, entry.ArraySegment.Offset, buffer, offset, result);

          // On a partial read the unread rest of the entry stays at the head of the queue for the
          // next Read.
          if (entry.ArraySegment.Count > count)
            entry.ArraySegment = new ArraySegment<Byte>(entry.ArraySegment.Array, entry.ArraySegment.Offset + count, entry.ArraySegment.Count - count);
          else
            queue.Dequeue();
        }

        // Keeps the sender topped up while less than 100000 bytes are buffered.
        if (bytesAvailable < 100000)
          receiver.RequestPosition(ID, NewPositionToRequest);

        return result;
      }

      public override void Write(Byte[] buffer, Int32 offset, Int32 count)
      {
        var bytes = new Byte[count];
        Buffer.BlockCopy(buffer, offset, bytes, 0, count);

        lock (queue)
        {
          // Data that comes after the stream was disposed is dropped, and the position stays -1.
          if (position == -1)
            return;

          queue.Enqueue(new Entry
          {
            ArraySegment = new ArraySegment<Byte>(bytes)
          });
          position += count;
          bytesAvailable += count;
          Monitor.PulseAll(queue);
        }
      }

      /// <summary>
      /// Entry is a class so that giving the peeked item a new ArraySegment, which is a struct,
      /// also changes the item still in the queue.
      /// </summary>
      class Entry
      {
        public ArraySegment<Byte> ArraySegment;
      }
    }
  }
}
