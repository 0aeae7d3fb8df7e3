using System;
using System.Collections.Generic;
using System.IO;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// A file or directory to send: the path it takes on the other side, its size, and how to read
  /// it.
  /// </summary>
  public class FileData
  {
    Func<Stream> openReadStream;

    protected FileData()
    {
    }

    public FileData(string filePath, long size, bool isDirectory, Func<Stream> openReadStream)
    {
      this.FilePath = filePath;
      this.Size = size;
      this.IsDirectory = isDirectory;
      this.openReadStream = openReadStream;
    }

    public string FilePath { get; protected set; }
    public long Size { get; protected set; }
    public bool IsDirectory { get; protected set; }

    public virtual Stream OpenReadStream()
    {
      return this.openReadStream();
    }

    /// <summary>
    /// The file, or the directory and everything under it, each named relative to the
    /// directory that holds the given path ("/a/tool" gives "tool", "tool/x.exe", …).
    /// </summary>
    public static FileData[] GetFileDatas(string path)
    {
      List<FileData> fileDatas = new List<FileData>();
      string basePath = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
      AddFileDatas(fileDatas, basePath, new DirectoryInfo(path).Exists ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path));
      return fileDatas.ToArray();
    }

    static void AddFileDatas(List<FileData> fileDatas, string basePath, FileSystemInfo fileSystemInfo)
    {
      string filePath = fileSystemInfo.FullName.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
      DirectoryInfo directoryInfo = fileSystemInfo as DirectoryInfo;

      if (directoryInfo != null)
      {
        fileDatas.Add(new FileData(filePath, 0, true, null));
        foreach (FileSystemInfo child in directoryInfo.GetFileSystemInfos())
          AddFileDatas(fileDatas, basePath, child);
      }
      else
      {
        string fullName = fileSystemInfo.FullName;
        fileDatas.Add(new FileData(filePath, ((FileInfo)fileSystemInfo).Length, false, () => File.OpenRead(fullName)));
      }
    }
  }

  /// <summary>
  /// Offers files and streams to the other side through a VirtualFileSender: queued items are
  /// announced with a TransferFilesMessage, and the other side pulls their bytes by ID.
  /// </summary>
  public class VirtualStreamSender : ThreadQueue<Tuple<IEnumerable<FileData>, FileAction>>, IMessagePreparer
  {
    readonly VirtualFileSender virtualFileSender = new VirtualFileSender();
    readonly Dictionary<int, long> sentSizes = new Dictionary<int, long>();

    public VirtualStreamSender()
      : base(CorePriority.BelowNormal, true)
    {
      this.virtualFileSender.MessageReady += this.OnVirtualFileSenderMessageReady;
    }

    public event EventHandler<MessageEventArgs> MessageReady;

    void OnVirtualFileSenderMessageReady(object sender, MessageEventArgs e)
    {
      VirtualFileDataMessage virtualFileDataMessage = e.Message as VirtualFileDataMessage;
      if (virtualFileDataMessage != null)
        lock (this.sentSizes)
          this.sentSizes[virtualFileDataMessage.ID] = this.sentSizes.TryGetValue(virtualFileDataMessage.ID) + virtualFileDataMessage.Data.Count;

      Extensions.RaiseEvent(this, this.MessageReady, e);
    }

    /// <summary>
    /// With a base path the files are named relative to it.
    /// </summary>
    public VirtualFileInfo[] RegisterVirtualFiles(FileData[] fileDatas, string basePath)
    {
      lock (this.virtualFileSender)
      {
        VirtualFileInfo[] virtualFileInfos = this.virtualFileSender.RegisterVirtualFiles(fileDatas);
        if (!string.IsNullOrEmpty(basePath))
          foreach (VirtualFileInfo virtualFileInfo in virtualFileInfos)
            virtualFileInfo.FilePath = basePath.TrimEnd('/', '\\') + "/" + virtualFileInfo.FilePath;
        return virtualFileInfos;
      }
    }

    /// <summary>
    /// Offers a stream that is opened only when the other side first asks for it; returns its ID.
    /// </summary>
    public int RegisterVirtualStream(Lazy<Stream> stream)
    {
      return this.RegisterVirtualFiles(new[] { new FileData(null, -1, false, () => stream.Value) }, null)[0].ID;
    }

    public long GetSentSize(int id)
    {
      lock (this.sentSizes)
        return this.sentSizes.TryGetValue(id);
    }

    public void ProcessMessage(VirtualFileControlMessage virtualFileControlMessage)
    {
      lock (this.virtualFileSender)
        this.virtualFileSender.ProcessMessage(virtualFileControlMessage);
    }

    protected override void ProcessItem(Tuple<IEnumerable<FileData>, FileAction> item)
    {
      Extensions.RaiseEvent(this, this.MessageReady, new MessageEventArgs(new TransferFilesMessage
      {
        Action = item.Item2,
        Files = this.RegisterVirtualFiles(item.Item1.ToArray2(), null)
      }));
    }
  }
}
