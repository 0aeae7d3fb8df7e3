/*
 * Serves registered files to the reader side in pieces. RegisterVirtualFiles gives each FileData a
 * new ID. ProcessMessage answers each data request by opening the file when it is first needed and
 * sending up to 100000 bytes, up to the requested position. A request for position 0 closes the
 * file, and any other control message closes it and drops the ID. Messages for unknown IDs are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evdevo.BrisaRa
{
  public class VirtualFileSender
  {
    const Int32 MaxReadAheadLength = 100000;

    /// <summary>
    /// Next ID to hand out, starting at 0; it keeps growing across calls, so IDs are never reused
    /// within one instance.
    /// </summary>
    Int32 autoNumber;
    Dictionary<Int32, Entry> files;
    EventHandler<MessageEventArgs> messageReady;

    public VirtualFileInfo[] RegisterVirtualFiles(IEnumerable<FileData> fileDatas)
    {
      var virtualFiles = new List<VirtualFileInfo>();
      if (files == null)
        files = new Dictionary<Int32, Entry>();

      foreach (var fileData in fileDatas)
      {
        var virtualFile = new VirtualFileInfo
        {
          ID = autoNumber++,
          FilePath = fileData.FilePath,
          Size = fileData.Size,
          IsDirectory = fileData.IsDirectory
        };

        files[virtualFile.ID] = new Entry
        {
          FileData = fileData
        };

        virtualFiles.Add(virtualFile);
      }

      return virtualFiles.ToArray();
    }

    public void ProcessMessage(VirtualFileControlMessage virtualFileControlMessage)
    {
      var requestVirtualFileDataMessage = virtualFileControlMessage as RequestVirtualFileDataMessage;

      Entry entry = null;

      if (files != null && files.TryGetValue(virtualFileControlMessage.ID, out entry))
      {
        if (requestVirtualFileDataMessage != null)
        {
          // The reader's Dispose sends position 0, so the file is closed but can be opened again
          // from its start.
          if (requestVirtualFileDataMessage.RequestedPosition == 0)
          {
            if (entry.Stream != null)
            {
              entry.Stream.DisposeQuietly();
              entry.Stream = null;
            }
          }
          else
          {
            if (entry.Stream == null)
              entry.Stream = entry.FileData.OpenReadStream();

            // Example: a request for 160000 with 100000 already read gives 60000. A position
            // already reached gives zero or less, and nothing is sent.
            var length = Math.Min(requestVirtualFileDataMessage.RequestedPosition - entry.Stream.Position, MaxReadAheadLength);
            if (length > 0)
            {
              var newData = new Byte[length];
              // Read may return fewer bytes than asked. length2 sizes the segment, and the
              // stream's Position moves by the same amount, so the next request goes on from
              // there.
              var length2 = entry.Stream.Read(newData, 0, newData.Length);

              Extensions.RaiseEvent(this, messageReady, new MessageEventArgs(
                new VirtualFileDataMessage
                {
                  ID = virtualFileControlMessage.ID,
                  Data = new ArraySegment<Byte>(newData, 0, length2)
                })
              );
            }
          }
        }
        else
        {
          entry.Stream.DisposeQuietly();
          files.Remove(virtualFileControlMessage.ID);
        }
      }
    }

    public event EventHandler<MessageEventArgs> MessageReady
    {
      add { messageReady += value; }
      remove { messageReady -= value; }
    }

    class Entry
    {
      public FileData FileData;
      public Stream Stream;
    }
  }
}
