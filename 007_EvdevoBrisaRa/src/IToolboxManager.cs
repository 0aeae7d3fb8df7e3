/*
 * Manages a toolbox addressed by path strings: operations on paths, uploads polled through the
 * opaque handle StartUploadFileDatas returns, version-stamped snapshots, rendered items and
 * children, and a ToolboxChanged event.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
  public interface IToolboxManager
  {
    void PerformToolboxOperation(ToolboxOperation operation, string path, string originalPath);
    object StartUploadFileDatas(IEnumerable<FileData> fileDatas, string basePath);
    void GetUploadProgress(object startUploadHandle, out long sentSize, out long totalSize);
    ToolboxItem GetToolbox(out long loadingVersion, out long loadedVersion);
    void EnsureReloadingToolbox();
    bool HasAccessToToolbox { get; }
    RenderedToolboxItem GetRenderedItem(string path);
    IEnumerable<RenderedToolboxItem> GetRenderedChildItems(string path);
    event EventHandler<EventArgs> ToolboxChanged;
  }
}
