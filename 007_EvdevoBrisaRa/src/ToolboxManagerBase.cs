using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// A toolbox entry: a tool (file) or a folder of them, with its path inside the toolbox.
  /// </summary>
  public class ToolboxItem
  {
    public ToolboxItem()
    {
      this.Children = new List<ToolboxItem>();
    }

    public string Name { get; set; }
    public string Path { get; set; }
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public List<ToolboxItem> Children { get; private set; }
  }

  /// <summary>
  /// What a toolbox view shows of an item.
  /// </summary>
  public class RenderedToolboxItem
  {
    public string Path { get; set; }
    public string DisplayName { get; set; }
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
  }

  /// <summary>
  /// Keeps the toolbox that a derived manager loads in the background, with versions that tell a
  /// view whether a load is still under way, and sends its operations and uploads as messages.
  /// </summary>
  public abstract class ToolboxManagerBase : IToolboxManager, IMessagePreparer
  {
    readonly object syncLock = new object();
    ToolboxItem toolbox;
    long loadingVersion;
    long loadedVersion;

    protected ToolboxManagerBase(VirtualStreamSender fileSender)
    {
      this.FileSender = fileSender.AssertArgumentNonNull();
    }

    public VirtualStreamSender FileSender { get; private set; }

    public event EventHandler<MessageEventArgs> MessageReady;
    public event EventHandler<EventArgs> ToolboxChanged;

    protected abstract void StartLoadToolbox();

    public abstract void PerformToolboxOperation(ToolboxOperation operation, string path, string originalPath);

    protected void OnMessageReady(object message)
    {
      Extensions.RaiseEvent(this, this.MessageReady, new MessageEventArgs(message));
    }

    public virtual bool HasAccessToToolbox
    {
      get { return true; }
    }

    /// <summary>
    /// Starts a load; a load that finishes with an older version than the latest started is
    /// still taken, and the newer one follows.
    /// </summary>
    public void EnsureReloadingToolbox()
    {
      Interlocked.Increment(ref this.loadingVersion);
      this.StartLoadToolbox();
    }

    protected void SetAsyncLoadedToolbox(ToolboxItem toolbox)
    {
      lock (this.syncLock)
      {
        this.toolbox = toolbox;
        this.loadedVersion = Interlocked.Read(ref this.loadingVersion);
      }

      Extensions.RaiseEvent(this, this.ToolboxChanged, EventArgs.Empty);
    }

    /// <summary>
    /// The first call starts loading; until a load finishes the toolbox is null.
    /// </summary>
    public ToolboxItem GetToolbox(out long loadingVersion, out long loadedVersion)
    {
      if (Interlocked.Read(ref this.loadingVersion) == 0)
        this.EnsureReloadingToolbox();

      lock (this.syncLock)
      {
        loadingVersion = Interlocked.Read(ref this.loadingVersion);
        loadedVersion = this.loadedVersion;
        return this.toolbox;
      }
    }

    ToolboxItem FindItem(string path)
    {
      long loadingVersion, loadedVersion;
      ToolboxItem item = this.GetToolbox(out loadingVersion, out loadedVersion);

      foreach (string name in (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
        item = item == null ? null : item.Children.FirstOrDefault2(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase), null);

      return item;
    }

    static RenderedToolboxItem Render(ToolboxItem item)
    {
      return new RenderedToolboxItem
      {
        Path = item.Path,
        DisplayName = item.IsDirectory ? item.Name : System.IO.Path.GetFileNameWithoutExtension(item.Name),
        IsDirectory = item.IsDirectory,
        Size = item.Size
      };
    }

    public RenderedToolboxItem GetRenderedItem(string path)
    {
      return this.FindItem(path).SafeNav(i => Render(i));
    }

    /// <summary>
    /// The folders first, then the tools, each by name.
    /// </summary>
    public IEnumerable<RenderedToolboxItem> GetRenderedChildItems(string path)
    {
      ToolboxItem item = this.FindItem(path);
      if (item == null)
        return new RenderedToolboxItem[0];
      return item.Children.OrderBy2(c => (c.IsDirectory ? "0" : "1") + c.Name.ToLowerInvariant()).Select2(c => Render(c)).ToArray2();
    }

    /// <summary>
    /// Sends the files to be added to the toolbox under basePath; the handle follows progress.
    /// </summary>
    public object StartUploadFileDatas(IEnumerable<FileData> fileDatas, string basePath)
    {
      VirtualFileInfo[] virtualFileInfos = this.FileSender.RegisterVirtualFiles(fileDatas.ToArray2(), basePath);
      this.OnMessageReady(new TransferFilesMessage { Action = FileAction.AddToToolbox, Files = virtualFileInfos });
      return virtualFileInfos;
    }

    public void GetUploadProgress(object startUploadHandle, out long sentSize, out long totalSize)
    {
      sentSize = 0;
      totalSize = 0;
      foreach (VirtualFileInfo virtualFileInfo in (VirtualFileInfo[])startUploadHandle)
      {
        totalSize += virtualFileInfo.Size;
        sentSize += this.FileSender.GetSentSize(virtualFileInfo.ID);
      }
    }
  }

  public static partial class Extensions
  {
    /// <summary>
    /// The toolbox held in a folder: its files and subfolders, hidden ones left out.
    /// </summary>
    public static ToolboxItem GetToolbox(this DirectoryInfo directoryInfo)
    {
      return GetToolboxItem(directoryInfo, string.Empty);
    }

    static ToolboxItem GetToolboxItem(FileSystemInfo fileSystemInfo, string path)
    {
      DirectoryInfo directoryInfo = fileSystemInfo as DirectoryInfo;
      ToolboxItem item = new ToolboxItem { Name = fileSystemInfo.Name, Path = path, IsDirectory = directoryInfo != null, Size = directoryInfo == null ? ((FileInfo)fileSystemInfo).Length : 0 };

      if (directoryInfo != null)
        foreach (FileSystemInfo child in directoryInfo.GetFileSystemInfos())
          if ((child.Attributes & FileAttributes.Hidden) == 0 && !child.Name.StartsWith("."))
            item.Children.Add(GetToolboxItem(child, path.Length == 0 ? child.Name : path + "/" + child.Name));

      return item;
    }
  }
}
