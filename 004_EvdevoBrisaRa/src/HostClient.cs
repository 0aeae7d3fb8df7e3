using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Evdevo.BrisaRa.Properties;

namespace Evdevo.BrisaRa {
	public class HostClient : Client {
		/// <summary>
		/// Scales desktop coordinates down to the size of the monitor picker thumbnail.
		/// </summary>
		const float MonitorSelectionRenderScale = .075f;

		/// <summary>
		/// This steps to each item's owner, so the last item in the chain is the top-level menu
		/// item or button.
		/// </summary>
		static Func<ToolStripDropDownItem, ToolStripDropDownItem> FindTopMostDropDownOwnerItem = ddi => (ToolStripDropDownItem)ddi.OwnerItem;
		static Predicate<SessionConnectionInfo> GuestConnectionInfoFilter = c => c.ProcessType == ProcessType.Guest;
		static Func<SessionConnectionInfo, SessionConnectionAttributes> GuestConnectionInfoAttributesSelector = c => c.Attributes;

		public HostClient(ClientLaunchParameters clientLaunchParameters)
			: base(clientLaunchParameters, null) {
			ChildFormOwner = HostMainForm = new HostMainForm();
			ActivateExplorerAfterRecording = true;

			screenRecorder = new ScreenRecorder();

			HostMainForm.ScreenPanel.MouseUp += (sender, e) => TryControl(new MouseButtonMessage {
				Position = System.Drawing.Point.Round(HostMainForm.ScreenPanel.PointToRemoteScreen(e.Location)).ToCorePoint(),
				Button = (int)e.Button,
				UpOrDown = true
			});

			HostMainForm.ScreenPanel.MouseDown += (sender, e) => TryControl(new MouseButtonMessage {
				Position = System.Drawing.Point.Round(HostMainForm.ScreenPanel.PointToRemoteScreen(e.Location)).ToCorePoint(),
				Button = (int)e.Button
			});

			HostMainForm.ScreenPanel.MouseMove += (sender, e) => TrySendMouseMove(e.Location);

			HostMainForm.ScreenPanel.MouseWheel += (sender, e) => TryControl(new MouseWheelMessage {
				Position = System.Drawing.Point.Round(HostMainForm.ScreenPanel.PointToRemoteScreen(e.Location)).ToCorePoint(),
				Delta = e.Delta
			});

			HostMainForm.ScreenPanel.KeyUp += (sender, e) => {
				TryControl(new KeyboardMessage {
					KeyCode = (int)e.KeyCode,
					UpOrDown = true
				});

				e.Handled = true;
			};

			HostMainForm.ScreenPanel.KeyDown += (sender, e) => {
				TryControl(new KeyboardMessage {
					KeyCode = (int)e.KeyCode
				});

				e.Handled = true;
			};

			HostMainForm.ScreenPanel.ViewportChanged += (c, e) => OnViewportChanged();

			HostMainForm.ScreenPanel.DragEnter += OnScreenPanelDragEnter;
			HostMainForm.ScreenPanel.DragDrop += OnScreenPanelDragDrop;
			HostMainForm.ScreenPanel.DragOver += OnScreenPanelDragOver;
			HostMainForm.ScreenPanel.DragLeave += OnScreenPanelDragLeave;
			HostMainForm.ScreenPanel.QueryContinueDrag += OnScreenPanelQueryContinueDrag;
			HostMainForm.ScreenPanel.GiveFeedback += OnScreenPanelGiveFeedback;

			HostMainForm.FormClosing += OnMainFormClosing;

			HostMainForm.Activated += OnMainFormActivated;
			HostMainForm.Layout += (c, e) => OnUserInterfaceUpdated();

			sentRemoteCursorLocations = new Queue<CorePoint>();

			InitializeMenuItems();

			OnUserInterfaceUpdated();

			EndPointManager.EnsureRunState(true);

			HostMainForm.ShowDelayed(1000);
		}

		public HostMainForm HostMainForm { get; private set; }

		public bool ActivateExplorerAfterRecording { get; set; }

		void InitializeMenuItems() {
			toolboxButton = HostMainForm.AddSystemToolStripDropDownButton("Toolbox", Resources.Toolbox);
			zoomButton = HostMainForm.AddSystemToolStripDropDownButton("Zoom", Resources.Zoom);
			monitorButton = HostMainForm.AddSystemToolStripDropDownButton("Monitor", Resources.Monitor);
			recordButton = (ToolStripButton)HostMainForm.SystemToolStrip.Items.Add(
				"Record",
				Resources.Record,
				(c, e) => {
					if (recordButton.Checked)
						TryStopRecording();
					else
						TryStartRecording();

					OnUserInterfaceUpdated();
				}
			);

			minimizeButton = (ToolStripButton)HostMainForm.SystemToolStrip.Items.Add(
				"Minimize",
				Resources.Minimize,
				(c, e) => {
					HostMainForm.WindowState = FormWindowState.Minimized;
					OnUserInterfaceUpdated();
				}
			);

			restoreButton = (ToolStripButton)HostMainForm.SystemToolStrip.Items.Add(
				"Restore",
				Resources.Restore,
				(c, e) => {
					HostMainForm.FullScreen = false;
					OnUserInterfaceUpdated();
				}
			);

			maximizeButton = (ToolStripButton)HostMainForm.SystemToolStrip.Items.Add(
				"Maximize",
				Resources.Maximize,
				(c, e) => {
					HostMainForm.FullScreen = true;
					OnUserInterfaceUpdated();
				}
			);

			exitButton = (ToolStripButton)HostMainForm.SystemToolStrip.Items.Add(
				"Exit",
				Resources.Exit,
				(c, e) => InitiateClose(true)
			);

			foreach (var item in HostMainForm.SystemToolStrip.Items.Cast<ToolStripItem>()) {
				item.DisplayStyle = ToolStripItemDisplayStyle.Image;
				item.ImageScaling = ToolStripItemImageScaling.None;
			}

			restoreMenuItem = HostMainForm.SystemContextMenuStrip.Items.Add(
				"Restore",
				Resources.Restore,
				(c, e) => {
					HostMainForm.FullScreen = false;
					OnUserInterfaceUpdated();
				}
			);

			minimizeMenuItem = HostMainForm.SystemContextMenuStrip.Items.Add(
				"Minimize",
				Resources.Minimize,
				(c, e) => {
					HostMainForm.WindowState = FormWindowState.Minimized;
					OnUserInterfaceUpdated();
				}
			);

			maximizeMenuItem = HostMainForm.SystemContextMenuStrip.Items.Add(
				"Maximize",
				Resources.Maximize,
				(c, e) => {
					HostMainForm.FullScreen = true;
					OnUserInterfaceUpdated();
				}
			);

			closeMenuItem = HostMainForm.SystemContextMenuStrip.Items.Add(
				"Exit",
				Resources.Exit,
				(c, e) => InitiateClose(true)
			);

			var fileMenuItem = (ToolStripMenuItem)HostMainForm.MainMenuStrip.Items.Add("File");
			var viewMenuItem = (ToolStripMenuItem)HostMainForm.MainMenuStrip.Items.Add("View");
			var toolsMenuItem = (ToolStripMenuItem)HostMainForm.MainMenuStrip.Items.Add("Tools");

			sendSystemKeyCodeMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Send Ctrl+Alt+Del",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(new SystemKeyCodeMessage())
			);

			rebootReconnectMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Reboot And Reconnect"
			);

			reverseScreenShareMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Reverse Screen Share"
			);

			blankGuestMonitorMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Blank Guest Monitor",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(
					new BlankMonitorMessage {
						BlankOrUnblank = !blankGuestMonitorMenuItem.Checked
					}
				)
			);

			disableMyControlMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Disable My Control"
			);

			disableGuestControlMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Disable Guest Control",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(
					new DisableInputMessage {
						DisableOrEnable = !disableGuestControlMenuItem.Checked
					}
				)
			);

			beepWhenGuestConnectsMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Beep When Guest Connects"
			);

			statusMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Status",
				null,
				(c, e) => ActivateStatusForm()
			);

			fileMenuItem.DropDownItems.Add("-");

			exitMenuItem = (ToolStripMenuItem)fileMenuItem.DropDownItems.Add(
				"Exit",
				null,
				(c, e) => InitiateClose(true)
			);

			disableMyControlMenuItem.CheckOnClick = beepWhenGuestConnectsMenuItem.CheckOnClick = true;

			normalModeMenuItem = (ToolStripMenuItem)rebootReconnectMenuItem.DropDownItems.Add(
				"Normal Mode",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(new RebootReconnectMessage { SafeMode = false })
			);

			safeModeMenuItem = (ToolStripMenuItem)rebootReconnectMenuItem.DropDownItems.Add(
				"Safe Mode",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(new RebootReconnectMessage { SafeMode = true })
			);

			fullScreenMenuItem = (ToolStripMenuItem)viewMenuItem.DropDownItems.Add(
				"Full Screen",
				null,
				(c, e) => {
					HostMainForm.FullScreen = !HostMainForm.FullScreen;
					OnUserInterfaceUpdated();
				}
			);

			monitorMenuItem = (ToolStripMenuItem)viewMenuItem.DropDownItems.Add("Monitor");
			zoomMenuItem = (ToolStripMenuItem)viewMenuItem.DropDownItems.Add("Zoom");

			qualityMenuItem = (ToolStripMenuItem)viewMenuItem.DropDownItems.Add("Quality");

			topMostMenuItem = (ToolStripMenuItem)viewMenuItem.DropDownItems.Add(
				"Always On Top",
				null,
				(c, e) => {
					HostMainForm.TopMost = !HostMainForm.TopMost;
					OnUserInterfaceUpdated();
				}
			);

			for (int qualitySchemeIndex = 0; qualitySchemeIndex < QualityScheme.AvailableSchemes.Length; qualitySchemeIndex++)
				qualityMenuItem.DropDownItems.Add(
					QualityScheme.AvailableSchemes[qualitySchemeIndex].Description,
					null,
					OnQualityMenuItemClick
				);

			chatMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Chat",
				null,
				(c, e) => ActivateChatForm()
			);

			toolsMenuItem.DropDownItems.Add("-");

			sendFilesMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Send Files...",
				null,
				(c, e) => PromptSendFiles()
			);

			receiveFilesMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Receive Files...",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(new ReceiveFilesMessage())
			);

			toolsMenuItem.DropDownItems.Add("-");

			copyScreenMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Copy Screen",
				null,
				(c, e) => CopyScreenToClipboard()
			);

			saveScreenMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Save Screen...",
				null,
				(c, e) => SaveScreenToFile()
			);

			toolsMenuItem.DropDownItems.Add("-");

			startRecordingMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Start Recording",
				null,
				(c, e) => {
					TryStartRecording();
					OnUserInterfaceUpdated();
				}
			);

			stopRecordingMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Stop Recording",
				null,
				(c, e) => {
					TryStopRecording();
					OnUserInterfaceUpdated();
				}
			);

			toolsMenuItem.DropDownItems.Add("-");

			receiveSoundItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add(
				"Receive Sound",
				null,
				(c, e) => EndPointManager.EnqueueOutgoingMessage(
					new SoundLevelMessage {
						OnOrOff = !receiveSoundItem.Checked
					}
				)
			);

			toolsMenuItem.DropDownItems.Add("-");

			toolboxMenuItem = (ToolStripMenuItem)toolsMenuItem.DropDownItems.Add("Toolbox");

			InitializeToolboxItem(toolboxButton);
			InitializeToolboxItem(toolboxMenuItem);

			monitorButton.Tag = zoomButton.Tag = AnchorStyles.Bottom | AnchorStyles.Left;
			monitorMenuItem.Tag = zoomMenuItem.Tag = AnchorStyles.Bottom | AnchorStyles.Right;

			monitorButton.DropDownOpening += OnMonitorDropDownOpening;
			monitorMenuItem.DropDownOpening += OnMonitorDropDownOpening;
			zoomButton.DropDownOpening += OnZoomDropDownOpening;
			zoomMenuItem.DropDownOpening += OnZoomDropDownOpening;

			reverseScreenShareMenuItem.DropDownOpening += OnReverseScreenShareDropDownOpening;

			// Each drop-down gets one placeholder entry so the arrow and the DropDownOpening event
			// work before the real content exists; the opening handlers clear it and build the
			// actual items each time the menu opens.
			monitorButton.DropDownItems.Add("524ff283-2094-4f98-b68d-f24f61c5f8fa");
			zoomButton.DropDownItems.Add("524ff283-2094-4f98-b68d-f24f61c5f8fa");
			monitorMenuItem.DropDownItems.Add("524ff283-2094-4f98-b68d-f24f61c5f8fa");
			zoomMenuItem.DropDownItems.Add("524ff283-2094-4f98-b68d-f24f61c5f8fa");
			reverseScreenShareMenuItem.DropDownItems.Add("524ff283-2094-4f98-b68d-f24f61c5f8fa");
		}

		void OnReverseScreenShareDropDownOpening(object sender, EventArgs e) {
			var dropDownItem = (ToolStripDropDownItem)sender;

			Proc<int> selectedProc = (monitorIndex) => {
				if (MessageBox.Show(HostMainForm, WindowsClientResources.HostClient_ReverseScreenShareMessage, WindowsClientResources.HostClient_ReverseScreenShareTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
					EndPointManager.EnqueueOutgoingMessage(new ScreenShareModeMessage { OnOrOff = true, MonitorIndex = monitorIndex });
			};

			CoreSize desktopSize;
			CoreRect[] monitorBounds;
			WindowsClientExtensions.GetDesktopDimensions(out desktopSize, out monitorBounds);

			AddMonitorSelectionPanel(dropDownItem, desktopSize, monitorBounds, null, selectedProc);
		}

		void OnMonitorDropDownOpening(object sender, EventArgs e) {
			var dropDownItem = (ToolStripDropDownItem)sender;

			var resizeEdges = (AnchorStyles)dropDownItem.Tag;

			Proc<int> selectedProc = (monitorIndex) => {
				RemoteMonitorIndex = monitorIndex;
				OnRemoteDesktopChanged(resizeEdges);
			};

			AddMonitorSelectionPanel(dropDownItem, RemoteDesktopSize, RemoteMonitorBounds, RemoteMonitorIndex, selectedProc);
		}

		void AddMonitorSelectionPanel(ToolStripDropDownItem dropDownItem, CoreSize desktopSize, CoreRect[] monitorBounds, int? currentSelectedMonitorIndex, Proc<int> selectedProc) {
			// Clicking a button closes the outermost drop-down in the owner chain, so nested menus
			// such as View > Monitor close completely instead of only the innermost panel.
			var topMostDropDownItem = dropDownItem.Chain(FindTopMostDropDownOwnerItem).Last();
			var dropDownMenu = (ToolStripDropDownMenu)dropDownItem.DropDown;
			dropDownMenu.ShowCheckMargin = dropDownMenu.ShowImageMargin = false;

			var panel = new TransparentPanel();
			panel.Size = (desktopSize * MonitorSelectionRenderScale).ToSize();

			var offset = new CorePoint();
			// With several monitors, an extra "Entire Desktop" button fills the whole panel. The
			// 5,25 offset and the extra 10x30 leave a border and a header strip, so that button's
			// top-left text stays visible around the monitor buttons.
			if (monitorBounds.Length > 1) {
				offset = new CorePoint(5, 25);

				panel.Size += new Size(10, 30);
			}

			for (int monitorIndex = 0; monitorIndex < monitorBounds.Length; monitorIndex++) {
				// Each monitor rectangle is scaled to the thumbnail, shifted by the offset and
				// shrunk by 1 pixel on each side so neighbouring buttons do not overlap. For
				// example, a 1920x1080 monitor at 0.075 becomes 144x81, then 142x79 after
				// Inflate(-1,-1).
				var bounds = Rectangle.Inflate((monitorBounds[monitorIndex] * MonitorSelectionRenderScale + offset).ToRectangle(), -1, -1);

				// When there is only one monitor it is always shown as selected, as long as there
				// is a current index. The reverse share path passes null, so nothing is
				// highlighted there.
				var selected = currentSelectedMonitorIndex.HasValue && ((currentSelectedMonitorIndex == monitorIndex) || (monitorBounds.Length == 1));
				AddMonitorSelectionButton(panel, "Monitor " + (monitorIndex + 1), bounds, selected, ContentAlignment.MiddleCenter, monitorIndex, topMostDropDownItem, selectedProc);
			}

			if (monitorBounds.Length > 1) {
				var bounds = new Rectangle(Point.Empty, panel.Size);

				// An index of -1, or one past the last monitor, means the whole desktop is
				// selected.
				var selected = (currentSelectedMonitorIndex == -1) || (currentSelectedMonitorIndex >= monitorBounds.Length);
				AddMonitorSelectionButton(panel, "Entire Desktop", bounds, selected, ContentAlignment.TopLeft, -1, topMostDropDownItem, selectedProc);
			}

			var panelControlHost = new ToolStripControlHost(panel);
			panelControlHost.Width -= 22;

			dropDownItem.DropDownItems.Clear();
			dropDownItem.DropDownItems.Add(panelControlHost);
		}

		void AddMonitorSelectionButton(Panel panel, string text, Rectangle bounds, bool selected, ContentAlignment textAlign, int monitorIndex, ToolStripDropDownItem topMostDropDownItem, Proc<int> selectedProc) {
			var button = new Button {
				FlatStyle = FlatStyle.Flat,
				Cursor = Cursors.Hand,
				TextAlign = textAlign,
				Text = text,
				Bounds = bounds
			};

			button.Click += (c, e) => {
				selectedProc(monitorIndex);
				topMostDropDownItem.DropDown.Close();
			};

			if (selected)
				button.BackColor = Color.LightBlue;

			panel.Controls.Add(button);
		}

		void OnZoomDropDownOpening(object sender, EventArgs e) {
			var zoomItem = (ToolStripDropDownItem)sender;

			// The current scale is merged into the standard list and sorted, so a custom zoom
			// still shows up checked. Adjacent duplicates are skipped after the sort so a standard
			// value shows only once.
			var scales = new float[ClientConstants.StandardScreenScales.Length + 1];
			scales[0] = HostMainForm.ScreenPanel.ScreenScale;
			Array.Copy(ClientConstants.StandardScreenScales, 0, scales, 1, ClientConstants.StandardScreenScales.Length);
			Array.Sort(scales);

			zoomItem.DropDownItems.Clear();

			for (int scalesIndex = 0; scalesIndex < scales.Length; scalesIndex++) {
				if (scalesIndex != 0 && scales[scalesIndex] == scales[scalesIndex - 1])
					continue;

				// A copy of the loop variable is captured so each item's click handler uses its
				// own scale.
				int temp = scalesIndex;

				var scaleString = string.Format("{0:0.##%}", scales[scalesIndex]);
				var scaleItem = (ToolStripMenuItem)zoomItem.DropDownItems.Add(
					scaleString,
					null,
					(c, e) =>
						HostMainForm.SetScreenScale(scales[temp], (AnchorStyles)zoomItem.Tag)
				);
				scaleItem.Checked = scales[scalesIndex] == HostMainForm.ScreenPanel.ScreenScale;
			}
		}

		void InitializeToolboxItem(ToolStripDropDownItem item) {
			AddToolboxMenuItems(item.DropDown.Items, false);

			item.AllowDrop = true;
			item.DragOver += OnToolboxItemDragOver;
			item.DragDrop += OnToolboxItemDragDrop;
			// The startup call only adds the static entries. Files are listed each time the menu
			// opens, so the toolbox folder is read again on every open.
			item.DropDown.Opening += (c, e) => AddToolboxMenuItems(item.DropDown.Items, true);
		}

		void AddToolboxMenuItems(ToolStripItemCollection items, bool enumerateFiles) {
			items.Clear();

			var directoryPath = GetApplicationDocumentsDirectoryPath();
			if (enumerateFiles && Directory.Exists(directoryPath))
				AddToolboxItemItems(items, directoryPath);

			if (items.Count == 0)
				items.Add("(No tools)").Enabled = false;

			items.Add(new ToolStripSeparator());

			var openToolboxMenuItem = items.Add("&Open Toolbox");
			openToolboxMenuItem.Click += (c, e) => {
				try {
					directoryPath.EnsureDirectoryExists();
					Process.Start(directoryPath);
				} catch (Exception ex) {
					WindowsClientExtensions.ShowExceptionMessageBox("Open Toolbox", ex);
				}
			};
		}

		void AddToolboxItemItems(ToolStripItemCollection items, string directoryPath) {
			Extensions.Try(delegate {
				foreach (var subDirectoryPath in Directory.GetDirectories(directoryPath)) {
					var directoryMenuItem = new ToolStripMenuItem();
					directoryMenuItem.Text = Path.GetFileName(subDirectoryPath);
					SetFileSystemItemIcon(directoryMenuItem, subDirectoryPath);
					items.Add(directoryMenuItem);

					AddToolboxItemItems(directoryMenuItem.DropDownItems, subDirectoryPath);
				}
			});

			Extensions.Try(
				delegate {
					Proc proc = null;

					foreach (var filePath in Directory.GetFiles(directoryPath)) {
						proc = delegate {
							// Hidden, system and temporary files are not listed. Each file is
							// wrapped in its own Try so one unreadable entry does not stop the
							// rest.
							if ((File.GetAttributes(filePath) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) == 0) {
								var fileMenuItem = new ToolStripMenuItem();
								fileMenuItem.Text = Path.GetFileName(filePath);
								fileMenuItem.Click += (c, e) => {
									var tempFilePath = filePath;
									var files = FileData.GetFileDatas(tempFilePath);
									FileSender.EnsureRunState(true);
									FileSender.EnqueueItem(Tuple.Create<IEnumerable<FileData>, FileAction>(files, FileAction.Run));
								};
								SetFileSystemItemIcon(fileMenuItem, filePath);
								items.Add(fileMenuItem);
							}
						};

						Extensions.Try(proc);
					}
				}
			);
		}

		void SetFileSystemItemIcon(ToolStripItem fileSystemItem, string path) {
			var info = new NativeMethods.SHFILEINFO();
			NativeMethods.SHGetFileInfo(path, NativeMethods.FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), NativeMethods.SHGFI_ICON | NativeMethods.SHGFI_SMALLICON);
			// SHGetFileInfo leaves hIcon zero when there is no icon, and then the item is left
			// without an image.
			if (info.hIcon != default(IntPtr)) {
				using (var icon = Icon.FromHandle(info.hIcon))
					fileSystemItem.Image = icon.ToBitmap();

				// The icon does not own the handle SHGetFileInfo made; the bitmap is a copy.
				NativeMethods.DestroyIcon(info.hIcon);
			}
		}

		protected override void ExitThreadCore() {
			HostMainForm.DisposeQuietly();

			base.ExitThreadCore();
		}

		void OnMainFormClosing(object sender, FormClosingEventArgs e) {
			InitiateClose(false);

			// Closing is always cancelled here and handed to InitiateClose. The form is disposed
			// later in ExitThreadCore.
			e.Cancel = true;
		}

		/// <summary>
		/// "Disable My Control" stops local input from being forwarded without changing any session
		/// attribute.
		/// </summary>
		protected override bool IsControlling { get { return base.IsControlling && !disableMyControlMenuItem.Checked; } }

		void OnMainFormActivated(object sender, EventArgs e) {
			// This runs on the thread pool so enqueueing does not block the form's activation. It
			// is sent only when this host is being controlled, which is the reverse share case.
			if ((SessionAttributes & SessionConnectionAttributes.SupportsUserProcessManagement) != 0 && (SessionAttributes & SessionConnectionAttributes.IsControlled) != 0)
				ThreadPool.QueueUserWorkItem(c => EndPointManager.EnqueueOutgoingMessage(new ScreenShareModeMessage()));
		}

		void SaveScreenToFile() {
			using (var screen = HostMainForm.ScreenPanel.CopyScreen())
			using (var dialog = new SaveFileDialog()) {
				// The counter rises until the name does not yet exist in the documents directory,
				// so a new suggestion never overwrites an earlier save.
				var counter = 1;
				do {
					dialog.FileName = string.Format(
						WindowsClientResources.HostClient_SaveScreenFileNameFormat,
						ClientLaunchParameters.ApplicationTitle,
						EndPointManager.SessionTitle,
						DateTime.Today,
						counter++
					);
					dialog.FileName = dialog.FileName.MakeValidFileName();
				} while (File.Exists(Path.Combine(GetApplicationDocumentsDirectoryPath(), dialog.FileName)));

				var extension = Path.GetExtension(dialog.FileName).ToLower();

				var encoders = ImageCodecInfo.GetImageEncoders();

				var filters = new StringBuilder();
				for (int encoderIndex = 0; encoderIndex < encoders.Length; encoderIndex++) {
					if (encoderIndex != 0)
						filters.Append("|");

					var encoderExtension = encoders[encoderIndex].FilenameExtension.ToLower();
					filters.AppendFormat("{0} ({1})|{1}", encoders[encoderIndex].FormatDescription, encoderExtension);

					// The filter whose extensions contain the suggested file's extension is
					// preselected. FilterIndex counts from 1.
					if (encoderExtension.Contains(extension))
						dialog.FilterIndex = encoderIndex + 1;
				}

				var applicationDocumentsDirectoryPath = GetApplicationDocumentsDirectoryPath();
				applicationDocumentsDirectoryPath.EnsureDirectoryExists();

				dialog.Filter = filters.ToString();
				dialog.InitialDirectory = applicationDocumentsDirectoryPath;
				dialog.ValidateNames = true;

				if (dialog.ShowDialog(HostMainForm) == DialogResult.OK) {
					var savedExtension = Path.GetExtension(dialog.FileName);
					// The encoder is chosen from the extension the user actually saved with. If
					// none matches, Save picks its default format.
					var encoder = Array.Find(encoders, e => e.FilenameExtension.ToLower().Contains(savedExtension.ToLower()));

					if (encoder != null)
						screen.Save(dialog.FileName, encoder, null);
					else
						screen.Save(dialog.FileName);
				}
			}
		}

		void CopyScreenToClipboard() {
			var bitmap = HostMainForm.ScreenPanel.CopyScreen();

			Clipboard.SetImage(bitmap);
		}

		public void TryStartRecording() {
			try {
				var applicationDocumentsDirectoryPath = GetApplicationDocumentsDirectoryPath();
				applicationDocumentsDirectoryPath.EnsureDirectoryExists();

				var filePath = "";
				var counter = 1;
				string fileName;
				// The number is raised until the path is unused, so each recording gets a new
				// file.
				do {
					fileName = string.Format(
						WindowsClientResources.HostClient_RecordFileNameFormat,
						ClientLaunchParameters.ApplicationTitle,
						EndPointManager.SessionTitle,
						DateTime.Today,
						counter++
					);
					fileName = fileName.MakeValidFileName();
					filePath = Path.Combine(applicationDocumentsDirectoryPath, fileName);
				} while (File.Exists(filePath));

				// The bits are held only long enough for the recorder to take its first frame.
				// They are released in finally even if Start throws.
				var acquiredBits = HostMainForm.ScreenPanel.AcquireBits(new CoreRect(new CorePoint(), HostMainForm.ScreenPanel.ScreenSize.ToCoreSize()));
				try {
					screenRecorder.Start(filePath, acquiredBits, HostMainForm.ScreenPanel.RemoteCursor, HostMainForm.ScreenPanel.RemoteCursorPosition.ToCorePoint());
				} finally {
					HostMainForm.ScreenPanel.ReleaseBits(acquiredBits);
				}
			} catch (Exception ex) {
				WindowsClientExtensions.ShowExceptionMessageBox("Start Recording", ex);
			}
		}

		public void TryStopRecording() {
			try {
				screenRecorder.Stop();

				if (ActivateExplorerAfterRecording)
					ExplorerWindowManager.ActivateExplorerWindow();
			} catch (Exception ex) {
				WindowsClientExtensions.ShowExceptionMessageBox("Stop Recording", ex);
			}
		}

		protected override void OnUserInterfaceUpdated() {
			fullScreenMenuItem.Checked = HostMainForm.FullScreen;
			topMostMenuItem.Checked = HostMainForm.TopMost;

			var windowState = HostMainForm.WindowState;

			minimizeButton.Enabled = minimizeMenuItem.Enabled = (windowState != FormWindowState.Minimized);

			// Restore is offered both from minimized and from maximized. Maximize is hidden only
			// when the window is already maximized.
			restoreButton.Visible = restoreMenuItem.Enabled = (windowState == FormWindowState.Minimized || windowState == FormWindowState.Maximized);
			maximizeButton.Visible = maximizeMenuItem.Enabled = (windowState != FormWindowState.Maximized);

			chatMenuItem.Enabled = EndPointManager.Status == EndPointStatus.Connected;

			zoomButton.Enabled = zoomMenuItem.Enabled =
				qualityMenuItem.Enabled = receiveSoundItem.Enabled =
				HostMainForm.ScreenPanel.ScreenEnabled = (SessionAttributes & SessionConnectionAttributes.IsControlling) != 0;

			// receiveSoundItem.Enabled is written a second time here, so this value overrides the
			// IsControlling result set just above.
			blankGuestMonitorMenuItem.Enabled =
				disableGuestControlMenuItem.Enabled =
				sendSystemKeyCodeMenuItem.Enabled =
				rebootReconnectMenuItem.Enabled =
				reverseScreenShareMenuItem.Enabled =
				receiveSoundItem.Enabled = (SessionAttributes & SessionConnectionAttributes.SupportsUserProcessManagement) != 0;

			toolboxButton.Enabled = toolboxMenuItem.Enabled =
				sendFilesMenuItem.Enabled =
				HostMainForm.ScreenPanel.AllowDrop =
				receiveFilesMenuItem.Enabled = (SessionAttributes & SessionConnectionAttributes.SupportsFileTransfer) != 0;

			monitorButton.Enabled = monitorMenuItem.Enabled = (SessionAttributes & SessionConnectionAttributes.IsControlling) != 0 && RemoteMonitorBounds != null;

			receiveSoundItem.Checked = (SessionAttributes & SessionConnectionAttributes.ReceiveSound) != 0;
			blankGuestMonitorMenuItem.Checked = (guestSessionAttributes & SessionConnectionAttributes.MonitorBlanked) != 0;
			disableGuestControlMenuItem.Checked = (guestSessionAttributes & SessionConnectionAttributes.InputDisabled) != 0;

			// This assumes the quality drop-down holds exactly one item per scheme, in scheme
			// order, as built in InitializeMenuItems.
			for (var i = 0; i < QualityScheme.AvailableSchemes.Length; i++)
				((ToolStripMenuItem)qualityMenuItem.DropDownItems[i]).Checked = (i == ScreenCapturer.QualitySchemeIndex);

			startRecordingMenuItem.Enabled = ((SessionAttributes & SessionConnectionAttributes.IsControlling) != 0 && !screenRecorder.IsRecording);
			stopRecordingMenuItem.Enabled = screenRecorder.IsRecording;
			recordButton.Enabled = ((SessionAttributes & SessionConnectionAttributes.IsControlling) != 0) || screenRecorder.IsRecording;

			// The image is swapped only when the state changes, which avoids reassigning resources
			// on every layout pass.
			if (recordButton.Checked != screenRecorder.IsRecording) {
				recordButton.Checked = screenRecorder.IsRecording;
				recordButton.Image = recordButton.Checked ? Resources.RecordActive : Resources.Record;
			}

			if (((SessionAttributes & SessionConnectionAttributes.IsControlling) == 0) && HostMainForm.ScreenPanel.Cursor != Cursors.Default)
				HostMainForm.ScreenPanel.Cursor = Cursors.Default;

			base.OnUserInterfaceUpdated();
		}

		protected override void ResetSessionAttributes() {
			base.ResetSessionAttributes();

			guestSessionAttributes = (SessionConnectionAttributes)0;
		}

		protected override void OnEndPointManagerStatusChanged(EndPointStatus oldEndPointStatus) {
			var statusString = GetEndPointStatusString();
			HostMainForm.Text =
				string.Format(
					WindowsClientResources.Client_TitleFormat,
					ClientLaunchParameters.ApplicationTitle,
					EndPointManager.SessionTitle,
					statusString
				);

			// The window flashes only on a change into or out of the Connected state, not on other
			// status changes.
			if (HostMainForm.IsHandleCreated && EndPointManager.Status == EndPointStatus.Connected != (oldEndPointStatus == EndPointStatus.Connected))
				WindowsClientExtensions.FlashWindowIfNotForeground(HostMainForm.Handle);

			if (EndPointManager.Status == EndPointStatus.Connected && beepWhenGuestConnectsMenuItem.Checked)
				SystemSounds.Exclamation.Play();

			// A failed connection shows the window at once so the error is visible. Other states
			// keep the delayed show.
			if (EndPointManager.Status == EndPointStatus.ConnectionFailed)
				HostMainForm.Show();
			else
				HostMainForm.ShowDelayed(1000);

			base.OnEndPointManagerStatusChanged(oldEndPointStatus);
		}

		void OnQualityMenuItemClick(object sender, EventArgs e) {
			var qualitySchemeIndex = qualityMenuItem.DropDownItems.IndexOf((ToolStripItem)sender);

			EndPointManager.EnqueueOutgoingMessage(new QualitySchemeMessage { SchemeIndex = qualitySchemeIndex });
		}

		void TrySendMouseMove(Point screenPanelLocation) {
			// Repeated move events at the same panel location are dropped, so drag handlers that
			// call this on every DragOver do not flood the remote side with identical positions.
			if (lastScreenPanelCursorLocation != screenPanelLocation) {
				lastScreenPanelCursorLocation = screenPanelLocation;
				var position = System.Drawing.Point.Round(HostMainForm.ScreenPanel.PointToRemoteScreen(screenPanelLocation)).ToCorePoint();

				var message = new MouseMessage { Position = position };
				TryControl(message);
			}
		}

		protected override bool TryControl(object message) {
			var result = base.TryControl(message);

			var mouseMessage = message as MouseMessage;
			// Only successfully sent mouse messages are queued, so OnRemoteCursorChanged matches
			// feedback against positions that actually went out. The lock is needed because the
			// queue is drained from the cursor-change path.
			if (result && mouseMessage != null) lock (sentRemoteCursorLocations) sentRemoteCursorLocations.Enqueue(mouseMessage.Position);
			return result;
		}

		protected override IBlittable[] GetRenderTargets() {
			return new IBlittable[] { HostMainForm.ScreenPanel, screenRecorder };
		}

		/// <summary>
		/// Cursor updates that echo a position this client sent are dropped from the queue up to
		/// and including the match, and then the local overlay is cleared. Any other position means
		/// the remote side moved the cursor itself, so it is drawn. For example, with sent
		/// positions (10,10),(20,20),(30,30) and feedback (20,20), the first two are removed and
		/// (30,30) stays for the next update.
		/// </summary>
		protected override void OnRemoteCursorChanged(Cursor cursor, CorePoint position) {
			var feedbackReceived = false;
			lock (sentRemoteCursorLocations)
				while (!feedbackReceived && sentRemoteCursorLocations.Count > 0)
					feedbackReceived = (sentRemoteCursorLocations.Dequeue() == position);

			if (feedbackReceived)
				HostMainForm.ScreenPanel.ClearRemoteCursor();
			else
				HostMainForm.ScreenPanel.SetRemoteCursor(cursor, position.ToPoint());

			screenRecorder.TrySetCursor(cursor, position);

			base.OnRemoteCursorChanged(cursor, position);

			// The cursor is assigned on the UI thread through Post, because this callback can come
			// from elsewhere.
			SynchronizationContext.Post(c => ((Control)(HostMainForm.ScreenPanel)).Cursor = cursor, null);
		}

		/// <summary>
		/// An open recording is stopped before the desktop geometry changes, because its frames
		/// were started for the old screen size.
		/// </summary>
		protected override void OnRemoteDesktopChanged(AnchorStyles resizeEdges) {
			if (screenRecorder.IsRecording)
				TryStopRecording();

			var screenCropBounds = GetRemoteScreenCropBounds();

			// Send is used instead of Post so the panel's size and crop are updated before the
			// base class goes on with the new desktop.
			if (HostMainForm.ScreenPanel.ScreenCropBounds != screenCropBounds) {
				SynchronizationContext.Send(delegate {
					HostMainForm.ScreenPanel.ScreenSize = RemoteDesktopSize.ToSize();
					HostMainForm.ScreenPanel.ScreenCropBounds = GetRemoteScreenCropBounds();
					HostMainForm.SetScreenScaleAuto(resizeEdges);
					HostMainForm.Show();
					OnUserInterfaceUpdated();
				}, null
				);
			}

			base.OnRemoteDesktopChanged(resizeEdges);
		}

		protected override System.Drawing.RectangleF GetViewport() {
			var viewport = HostMainForm.ScreenPanel.GetRemoteScreenViewport();
			return viewport;
		}

		protected override void ProcessMessage(object message) {
			if (message is SessionConnectionsChangedMessage)
				guestSessionAttributes = ((SessionConnectionsChangedMessage)message).Connections.Where(GuestConnectionInfoFilter.Invoke).Select(GuestConnectionInfoAttributesSelector.Invoke).FirstOrDefault();

			base.ProcessMessage(message);
		}

		protected override void OnSessionAttributesChanged() {
			base.OnSessionAttributesChanged();

			// Posted to the UI thread because attribute changes can arrive on other threads. A
			// controlled host is minimized so its own screen is not in the way.
			SynchronizationContext.Post(delegate {
				if ((SessionAttributes & SessionConnectionAttributes.IsControlling) != 0)
					HostMainForm.ShowDelayed(1000);

				if ((SessionAttributes & SessionConnectionAttributes.IsControlled) != 0)
					HostMainForm.WindowState = FormWindowState.Minimized;

				OnUserInterfaceUpdated();
			}, null);
		}

		void OnToolboxItemDragOver(object sender, DragEventArgs e) {
			e.Effect = WindowsFileData.IsValidFileDatas(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
		}

		void OnToolboxItemDragDrop(object sender, DragEventArgs e) {
			if (WindowsFileData.IsValidFileDatas(e.Data)) {
				var applicationDocumentsDirectoryPath = GetApplicationDocumentsDirectoryPath();
				applicationDocumentsDirectoryPath.EnsureDirectoryExists();

				foreach (var fileData in WindowsFileData.GetFileDatas(e.Data)) {
					// Dropped items are copied under the toolbox folder using their relative
					// FilePath. Each item is wrapped in its own Try so one failure does not stop
					// the others.
					var newPath = Path.Combine(applicationDocumentsDirectoryPath, fileData.FilePath);

					Proc proc = delegate {
						if (fileData.IsDirectory)
							Directory.CreateDirectory(newPath);
						else {
							using (var stream = fileData.OpenReadStream()) {
								using (var newFileStream = File.Create(newPath))
									stream.WriteTo(newFileStream);
							}
						}
					};
					Extensions.Try(proc);
				}
			}
		}

		void OnScreenPanelDragEnter(object sender, DragEventArgs e) {
			// A drag that comes back into the panel while a remote drag is being received is
			// ignored, so no second outgoing drag is started.
			if (!receivingDrag) {
				TrySendMouseMove(HostMainForm.ScreenPanel.PointToClient(new Point(e.X, e.Y)));
				TryBeginDrag(e.Data);
			}
		}

		protected override void OnBeginDrag(System.Runtime.InteropServices.ComTypes.IDataObject dataObject) {
			base.OnBeginDrag(dataObject);

			// receivingDrag tells the panel's own drag handlers that this drag came from the
			// remote side, so they do not echo it back as a new outgoing drag. It is cleared only
			// after DoDragDrop returns, because that call blocks until the drag ends.
			receivingDrag = true;
			returnDrag = false;

			Extensions.Try(
				delegate { HostMainForm.ScreenPanel.DoDragDrop(dataObject, DragDropEffects.Copy); }
			);

			// Mouse capture stays on the panel only when the drag came back over it, so later
			// mouse-up events still reach the panel and get forwarded.
			HostMainForm.ScreenPanel.Capture = returnDrag;

			receivingDrag = false;
		}

		void OnScreenPanelDragDrop(object sender, DragEventArgs e) {
			if (!receivingDrag) {
				TrySendMouseMove(HostMainForm.ScreenPanel.PointToClient(new Point(e.X, e.Y)));

				TryEndDrag(DragAction.Drop);
			}
		}

		void OnScreenPanelDragOver(object sender, DragEventArgs e) {
			if (receivingDrag) {
				returnDrag = true;
			} else {
				TrySendMouseMove(HostMainForm.ScreenPanel.PointToClient(new Point(e.X, e.Y)));

				e.Effect = DragEffect;
			}
		}

		void OnScreenPanelDragLeave(object sender, EventArgs e) {
			if (!receivingDrag)
				TryEndDrag(DragAction.Cancel);
		}

		void OnScreenPanelQueryContinueDrag(object sender, QueryContinueDragEventArgs e) {
			// returnDrag is set by DragOver only while a drag started from the remote side is in
			// progress and the pointer is back over the panel. In that case the remote drag keeps
			// going and the local one is cancelled.
			if (returnDrag) {
				TryEndDrag(DragAction.Continue);
				e.Action = DragAction.Cancel;
			} else if (e.Action != DragAction.Continue) {
				TryEndDrag(e.Action);
			}
		}

		void OnScreenPanelGiveFeedback(object sender, GiveFeedbackEventArgs e) {
			if ((SessionAttributes & SessionConnectionAttributes.SupportsFileTransfer) != 0)
				EndPointManager.EnqueueOutgoingMessage(new DragFeedbackMessage { Effect = (int)e.Effect });
		}

		Point? lastScreenPanelCursorLocation;
		Queue<CorePoint> sentRemoteCursorLocations;
		ScreenRecorder screenRecorder;

		SessionConnectionAttributes guestSessionAttributes;

		bool receivingDrag;
		bool returnDrag;

		ToolStripItem restoreMenuItem;
		ToolStripItem minimizeMenuItem;
		ToolStripItem maximizeMenuItem;
		ToolStripItem closeMenuItem;
		ToolStripDropDownItem toolboxButton;
		ToolStripDropDownItem zoomButton;
		ToolStripDropDownItem monitorButton;
		ToolStripButton recordButton;
		ToolStripButton minimizeButton;
		ToolStripButton maximizeButton;
		ToolStripButton restoreButton;
		ToolStripButton exitButton;

		ToolStripMenuItem sendSystemKeyCodeMenuItem;
		ToolStripMenuItem rebootReconnectMenuItem;
		ToolStripMenuItem normalModeMenuItem;
		ToolStripMenuItem safeModeMenuItem;
		ToolStripMenuItem reverseScreenShareMenuItem;
		ToolStripMenuItem blankGuestMonitorMenuItem;
		ToolStripMenuItem disableMyControlMenuItem;
		ToolStripMenuItem disableGuestControlMenuItem;
		ToolStripMenuItem beepWhenGuestConnectsMenuItem;
		ToolStripMenuItem statusMenuItem;
		ToolStripMenuItem exitMenuItem;
		ToolStripMenuItem fullScreenMenuItem;
		ToolStripMenuItem monitorMenuItem;
		ToolStripMenuItem zoomMenuItem;
		ToolStripMenuItem qualityMenuItem;
		ToolStripMenuItem topMostMenuItem;
		ToolStripMenuItem chatMenuItem;
		ToolStripMenuItem sendFilesMenuItem;
		ToolStripMenuItem receiveFilesMenuItem;
		ToolStripMenuItem copyScreenMenuItem;
		ToolStripMenuItem saveScreenMenuItem;
		ToolStripMenuItem startRecordingMenuItem;
		ToolStripMenuItem stopRecordingMenuItem;
		ToolStripMenuItem receiveSoundItem;
		ToolStripMenuItem toolboxMenuItem;
	}
}
