using System;
using System.IO;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Personal toolbox backed by a local folder: a watcher on that folder triggers reloads, and
    /// operations send or delete a tool's files on the other side.
    /// </summary>
    public class PersonalToolboxManager : ToolboxManagerBase
    {
        IDirectoryProvider directoryProvider;
        FileSystemWatcher fileSystemWatcher;

        public PersonalToolboxManager(VirtualStreamSender fileSender, IDirectoryProvider directoryProvider)
            : base(fileSender)
        {
            this.directoryProvider = directoryProvider.AssertArgumentNonNull();

            // When the directory paths change, the old watcher is dropped so the next load creates
            // one on the new path.
            this.directoryProvider.DirectoryPathsChanged += delegate { Extensions.DisposeQuietly(ref fileSystemWatcher); EnsureReloadingToolbox(); };
        }


        protected override void StartLoadToolbox()
        {
            string toolboxDirectoryPath = directoryProvider.GetDirectoryPath("ToolboxDirectory");

            DirectoryInfo directoryInfo = new DirectoryInfo(toolboxDirectoryPath);

            // Only one watcher is kept; it is recreated only after a path change has disposed the
            // previous one.
            if (fileSystemWatcher == null)
                Extensions.Try(delegate
                    {
                        // The watcher needs an existing folder, so it is created first; any
                        // failure here just leaves no watcher.
                        toolboxDirectoryPath.EnsureDirectoryExists();

                        fileSystemWatcher = new FileSystemWatcher
                        {
                            IncludeSubdirectories = true,
                            Path = toolboxDirectoryPath
                        };

                        // Any change anywhere under the folder, subfolders included, triggers a
                        // reload.
                        fileSystemWatcher.Changed += delegate { EnsureReloadingToolbox(); };
                        fileSystemWatcher.Deleted += delegate { EnsureReloadingToolbox(); };
                        fileSystemWatcher.Created += delegate { EnsureReloadingToolbox(); };
                        fileSystemWatcher.Renamed += delegate { EnsureReloadingToolbox(); };

                        fileSystemWatcher.EnableRaisingEvents = true;
                    });

            // A missing folder skips loading entirely; otherwise the toolbox is read off the UI
            // thread and a read failure passes along a default value.
            if (directoryInfo.Exists)
                ThreadPool.UnsafeQueueUserWorkItem
                (
                    delegate
                    {
                        ToolboxItem toolbox = Extensions.TryGet(() => directoryInfo.GetToolbox());

                        SetAsyncLoadedToolbox(toolbox);
                    },
                    null
                );
        }

        public override void PerformToolboxOperation(ToolboxOperation operation, string path, string originalPath)
        {
            string toolboxDirectoryPath = directoryProvider.GetDirectoryPath("ToolboxDirectory");

            string targetPath = Path.Combine(toolboxDirectoryPath, path);

            FileData[] fileDatas = FileData.GetFileDatas(targetPath);

            OnMessageReady
            (
                new TransferFilesMessage
                {
                    Action = operation == ToolboxOperation.Put ? FileAction.CreateOrOverwrite : FileAction.Delete,

                    Files = FileSender.RegisterVirtualFiles(fileDatas, null).ToArray2()
                }
            );
        }
    }
}
