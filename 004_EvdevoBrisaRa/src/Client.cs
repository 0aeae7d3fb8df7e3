using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Evdevo.BrisaRa.Properties;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A client program's life: the endpoint to the other end of the session, the screen and
    /// cursor the other end sends, the session state, file sending and closing. Derived clients
    /// build the windows and turn user actions into messages.
    /// </summary>
    public abstract class Client : ApplicationContext
    {
        ScreenRenderer screenRenderer;
        ICursorMessageProcessor cursorMessageProcessor;
        Guid currentConnectionID;
        IEnumerable<FileData> dragFileDatas;
        bool closing;

        protected Client(ClientLaunchParameters clientLaunchParameters, SynchronizationContext synchronizationContext)
        {
            ClientLaunchParameters = clientLaunchParameters.AssertArgumentNonNull();

            if (synchronizationContext == null)
            {
                if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                synchronizationContext = SynchronizationContext.Current;
            }

            SynchronizationContext = synchronizationContext;

            RemoteMonitorIndex = -1;

            EndPointManager = new EndPointManager(clientLaunchParameters);
            EndPointManager.StatusChanged += (sender, e) => SynchronizationContext.Post(c => OnEndPointManagerStatusChanged(e.OldStatus), null);
            EndPointManager.MessageReceived += (sender, e) => ProcessMessage(e.Message);

            FileSender = new VirtualStreamSender();
            FileSender.MessageReady += (sender, e) => EndPointManager.EnqueueOutgoingMessage(e.Message);

            ExplorerWindowManager = new WindowsExplorerWindowManager(GetApplicationDocumentsDirectoryPath);

            screenRenderer = new ScreenRenderer(8192, GetRenderTargets);
            cursorMessageProcessor = Toolkit.Instance.CreateCursorMessageProcessor();
        }

        public ClientLaunchParameters ClientLaunchParameters { get; private set; }

        public SynchronizationContext SynchronizationContext { get; private set; }

        public EndPointManager EndPointManager { get; private set; }

        public VirtualStreamSender FileSender { get; private set; }

        public IExplorerWindowManager ExplorerWindowManager { get; private set; }

        /// <summary>
        /// This end's attributes in the session, as the other end last reported them.
        /// </summary>
        public SessionConnectionAttributes SessionAttributes { get; private set; }

        public CoreSize RemoteDesktopSize { get; private set; }

        /// <summary>
        /// Null until the other end reports its monitors.
        /// </summary>
        public CoreRect[] RemoteMonitorBounds { get; private set; }

        /// <summary>
        /// The monitor shown; -1 (or past the last) is the whole desktop.
        /// </summary>
        public int RemoteMonitorIndex { get; set; }

        /// <summary>
        /// The window that dialogs and child forms belong to.
        /// </summary>
        public Form ChildFormOwner { get; set; }

        public DragDropEffects DragEffect { get; private set; }

        protected virtual bool IsControlling
        {
            get { return (SessionAttributes & SessionConnectionAttributes.IsControlling) != 0; }
        }

        /// <summary>
        /// Sends an input message when this end is in control; says whether it was sent.
        /// </summary>
        protected virtual bool TryControl(object message)
        {
            if (!IsControlling || EndPointManager.Status != EndPointStatus.Connected)
                return false;

            EndPointManager.EnqueueOutgoingMessage(message);
            return true;
        }

        protected abstract IBlittable[] GetRenderTargets();

        protected abstract RectangleF GetViewport();

        protected virtual void OnUserInterfaceUpdated()
        {
        }

        protected virtual void ResetSessionAttributes()
        {
            SessionAttributes = (SessionConnectionAttributes)0;
        }

        protected virtual void OnSessionAttributesChanged()
        {
        }

        protected virtual void OnRemoteCursorChanged(Cursor cursor, CorePoint position)
        {
        }

        protected virtual void OnRemoteDesktopChanged(AnchorStyles resizeEdges)
        {
        }

        protected virtual void OnBeginDrag(System.Runtime.InteropServices.ComTypes.IDataObject dataObject)
        {
        }

        public void OnViewportChanged()
        {
        }

        /// <summary>
        /// A refusal by the relay is shown and ends the client; so does a connection lost after Connected.
        /// </summary>
        protected virtual void OnEndPointManagerStatusChanged(EndPointStatus oldEndPointStatus)
        {
            if (EndPointManager.Status == EndPointStatus.ConnectionFailed && !closing)
            {
                var sessionInvalidMessage = EndPointManager.SessionInvalidMessage;
                if (sessionInvalidMessage != null)
                {
                    var text = WindowsClientResources.ResourceManager.GetString("SessionInvalid." + sessionInvalidMessage.GetType().Name) ?? sessionInvalidMessage.GetType().Name;
                    MessageBox.Show(ChildFormOwner, text, WindowsClientResources.Client_SessionInvalidTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (oldEndPointStatus == EndPointStatus.Connected || sessionInvalidMessage != null)
                    InitiateClose(false);
            }

            if (EndPointManager.Status != EndPointStatus.Connected && oldEndPointStatus == EndPointStatus.Connected)
            {
                ResetSessionAttributes();
                OnSessionAttributesChanged();
            }
        }

        /// <summary>
        /// Runs on the connection's thread for each message from the other end.
        /// </summary>
        protected virtual void ProcessMessage(object message)
        {
            var sessionInfoMessage = message as SessionInfoMessage;
            if (sessionInfoMessage != null)
            {
                currentConnectionID = sessionInfoMessage.CurrentConnectionID;
                SetSessionAttributes(sessionInfoMessage.Connections);
                SynchronizationContext.Post(c => OnEndPointManagerStatusChanged(EndPointStatus.Connected), null);
            }

            var sessionConnectionsChangedMessage = message as SessionConnectionsChangedMessage;
            if (sessionConnectionsChangedMessage != null)
            {
                currentConnectionID = sessionConnectionsChangedMessage.CurrentConnectionID;
                SetSessionAttributes(sessionConnectionsChangedMessage.Connections);
            }

            var desktopInfoMessage = message as DesktopInfoMessage;
            if (desktopInfoMessage != null)
            {
                RemoteDesktopSize = desktopInfoMessage.DesktopSize;
                RemoteMonitorBounds = desktopInfoMessage.MonitorBounds;
                OnRemoteDesktopChanged(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            }
            else if (message is ScreenMessage)
            {
                screenRenderer.EnsureRunState(true);
                screenRenderer.EnqueueItem((ScreenMessage)message);
            }

            var cursorMessage = message as CursorMessage;
            if (cursorMessage != null && cursorMessageProcessor.ProcessMessage(cursorMessage))
                OnRemoteCursorChanged(cursorMessageProcessor.Cursor as Cursor ?? Cursors.Default, cursorMessageProcessor.Position);

            var virtualFileControlMessage = message as VirtualFileControlMessage;
            if (virtualFileControlMessage != null)
                FileSender.ProcessMessage(virtualFileControlMessage);
        }

        void SetSessionAttributes(IEnumerable<SessionConnectionInfo> connections)
        {
            var connection = (connections ?? Enumerable.Empty<SessionConnectionInfo>()).FirstOrDefault(c => c.ConnectionID == currentConnectionID);
            var sessionAttributes = connection == null ? (SessionConnectionAttributes)0 : connection.Attributes;

            if (sessionAttributes != SessionAttributes)
            {
                SessionAttributes = sessionAttributes;
                OnSessionAttributesChanged();
            }
        }

        /// <summary>
        /// The shown part of the remote desktop: the chosen monitor, or all of it.
        /// </summary>
        public Rectangle GetRemoteScreenCropBounds()
        {
            if (RemoteMonitorBounds != null && RemoteMonitorIndex >= 0 && RemoteMonitorIndex < RemoteMonitorBounds.Length)
                return RemoteMonitorBounds[RemoteMonitorIndex].ToRectangle();

            return new Rectangle(Point.Empty, RemoteDesktopSize.ToSize());
        }

        /// <summary>
        /// The folder for the toolbox, saved screens and recordings.
        /// </summary>
        public string GetApplicationDocumentsDirectoryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ClientLaunchParameters.ApplicationTitle.ToString().MakeValidFileName());
        }

        /// <summary>
        /// Files dragged onto the screen are offered to the other end when dropped.
        /// </summary>
        public void TryBeginDrag(IDataObject dataObject)
        {
            var canTransfer = (SessionAttributes & SessionConnectionAttributes.SupportsFileTransfer) != 0 && WindowsFileData.IsValidFileDatas(dataObject);

            dragFileDatas = canTransfer ? WindowsFileData.GetFileDatas(dataObject).ToList() : null;
            DragEffect = canTransfer ? DragDropEffects.Copy : DragDropEffects.None;
        }

        public void TryEndDrag(DragAction dragAction)
        {
            if (dragAction == DragAction.Drop && dragFileDatas != null)
            {
                FileSender.EnsureRunState(true);
                FileSender.EnqueueItem(Tuple.Create(dragFileDatas, FileAction.Transfer));
            }

            if (dragAction != DragAction.Continue)
            {
                dragFileDatas = null;
                DragEffect = DragDropEffects.None;
            }
        }

        public void PromptSendFiles()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = string.Format(WindowsClientResources.Client_SendFilesDialogTitle, EndPointManager.SessionTitle) })
            {
                if (dialog.ShowDialog(ChildFormOwner) == DialogResult.OK)
                {
                    FileSender.EnsureRunState(true);
                    FileSender.EnqueueItem(Tuple.Create<IEnumerable<FileData>, FileAction>(dialog.FileNames.SelectMany(f => FileData.GetFileDatas(f)).ToList(), FileAction.Transfer));
                }
            }
        }

        /// <summary>
        /// The status text with its value: the time of the next try, or the session's kind.
        /// </summary>
        public string GetEndPointStatusString()
        {
            var status = EndPointManager.Status;
            return string.Format(WindowsClientResources.ResourceManager.GetString("EndPointStatus." + status), status == EndPointStatus.SleepingForRetry ? (object)EndPointManager.RetryTime : ClientLaunchParameters.SessionType.ToString().ToLower());
        }

        public void ActivateStatusForm()
        {
            MessageBox.Show(ChildFormOwner, GetEndPointStatusString(), string.Format(WindowsClientResources.Client_StatusTitleFormat, ClientLaunchParameters.ApplicationTitle, EndPointManager.SessionTitle));
        }

        public void ActivateChatForm()
        {
        }

        /// <summary>
        /// Ends the client; with prompt the user is asked first.
        /// </summary>
        public void InitiateClose(bool prompt)
        {
            if (closing)
                return;

            if (prompt && MessageBox.Show(ChildFormOwner, string.Format(WindowsClientResources.Client_ClosePrompt, ClientLaunchParameters.SessionType.ToString().ToLower()), WindowsClientResources.Client_CloseTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            closing = true;
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            closing = true;

            EndPointManager.DisposeQuietly();
            FileSender.DisposeQuietly();
            screenRenderer.DisposeQuietly();

            base.ExitThreadCore();
        }
    }
}
