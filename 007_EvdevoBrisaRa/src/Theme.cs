/*
 * Holds the client's shared colors, sizes, timings and layout constants, plus helpers that build
 * color matrices, the bar gradient brush and a row of command buttons. A few base colors come from
 * resources by key, and others are derived from them by lightening. Static readonly fields
 * initialize in textual order, so each derived color must stay below the base it reads. Constants
 * are compiled into their callers, while readonly fields are read at run time.
 */
namespace Evdevo.BrisaRa {
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Drawing.Imaging;
  using System.Linq;
  using System.Windows.Forms;

  public static class Theme {
    public static readonly Color ToolStripDropDownBackColor = WindowsClientExtensions.CreateGray(225);
    public static readonly Color ToolStripDropDownForeColor = WindowsClientExtensions.CreateGray(0);
    public static readonly Color ToolStripDropDownBorderColor = WindowsClientExtensions.CreateGray(86);
    /// <summary>
    /// The resource colors are read once, when the type is first initialized; a later change to a
    /// resource does not reach them.
    /// </summary>
    public static readonly Color MainBaseColor = WindowsClientExtensions.TryGetColor(ClientResourceManager.Instance, "ThemeMainBaseColor");
    public static readonly Color MainTitleColor = WindowsClientExtensions.TryGetColor(ClientResourceManager.Instance, "ThemeMainTitleColor");
    public static readonly Color BarBaseColor = WindowsClientExtensions.TryGetColor(ClientResourceManager.Instance, "ThemeBarBaseColor");
    public static readonly Color BarTitleColor = WindowsClientExtensions.TryGetColor(ClientResourceManager.Instance, "ThemeBarTitleColor");
    /// <summary>
    /// Reads MainBaseColor, which is only set if it appears earlier in the file; placed above it,
    /// this line would lighten the default Color instead.
    /// </summary>
    public static readonly Color MainBorderColor = WindowsClientExtensions.Lighten(Theme.MainBaseColor, -40f);
    public static readonly Color BarBorderColor = WindowsClientExtensions.Lighten(Theme.BarBaseColor, -60f);
    public const int ResizeMarginThickness = 8;
    public const int BorderThickness = 1;
    public const int ControlButtonSpacing = 1;
    public const int ControlButtonHeight = 20;
    public const int CloseControlButtonWidth = 45;
    public const int OtherControlButtonWidth = 26;
    public static readonly Padding ToolStripRealMargin = new Padding(-10, 0, -12, 0);
    public const int ToolStripHeight = 35;
    public const int ToolStripLabelSpacing = 4;
    public static readonly Padding ToolStripPadding = new Padding(26, 1, 33, 0);
    public const int DockPanelWidth = 250;
    public const int DockPanelHeaderHeight = 28;
    public const float MessagesTextSize = 10f;
    public const float MessagesStatusTextSize = 9f;
    public const float TitleTextSize = 11f;
    public const float ToolStripTitleTextSize = 13f;
    public const float InfoPanelTitleTextSize = 13f;
    public const float DockHeaderTextSize = 10.5f;
    public const float FeaturePanelTitleTextSize = 9f;
    public const float FeaturePanelDescriptionTextSize = 8f;
    public const int MessagesSplitterHeight = 8;
    public const int MessagesStatusHeight = 18;
    public const int ControlPanelPollMilliseconds = 200;
    public const int FullScreenChangeModeMilliseconds = 400;
    public const int CursorEdgeThresholdPixelCount = 3;
    public const float ButtonLightenTopByValue = 12f;
    public const int TitleMinWidthWhenStartCollapsingToolStrip = 30;
    public const int IconTitleSpacing = 8;
    public const int ParticipantImageDimension = 16;
    public const int HideDropDownAfterAwayMilliseconds = 200;
    public const int StealDropDownAfterStillForMilliseconds = 20;
    public const int ParticipantItemHeight = 30;
    public const float MonitorAspectRatio = 1.6f;
    public const int MaxMonitorGridHeight = 200;
    public const int ToolStripItemNotifyingImageAnimationRedrawMilliseconds = 50;
    public const int ToolStripItemNotifyingImageAnimationTimeMilliseconds = 2000;
    public static readonly Color InfoPanelBorderColor = WindowsClientExtensions.CreateGray(60);
    public static readonly int InfoPanelBorderThickness = 1;
    public static readonly Color InfoPanelBackColor = WindowsClientExtensions.CreateGray(byte.MaxValue);
    public static readonly Color InfoPanelTitleBackColor = WindowsClientExtensions.CreateGray(225);
    public static readonly Color InfoPanelTitleForeColor = WindowsClientExtensions.CreateGray(0);
    public static readonly Color SoundControlBackColor = WindowsClientExtensions.CreateGray(230);
    public static readonly Color SoundLevelMeterInactiveColor = WindowsClientExtensions.CreateGray(200);
    public static readonly Color SoundLevelMeterActiveNormalColor = Color.FromArgb(60, 200, 60);
    public static readonly Color SoundLevelMeterActiveHalfWarningColor = Color.FromArgb(200, 200, 60);
    public static readonly Color SoundLevelMeterActiveWarningColor = Color.FromArgb(200, 60, 60);
    public static readonly float SoundLevelMeterHalfWarningWidth = 0.125f;
    public static readonly float SoundLevelMeterWarningWidth = 0.125f;
    public const int DialogStackPanelPadding = 8;
    public static readonly Color ScreenBackColor = WindowsClientExtensions.CreateGray(0);
    public static readonly Size ScreenPanelDefaultSize = new Size(1280, 720);
    public static readonly Color CloseButtonInactiveBackColor = Color.FromArgb(174, 174, 174);
    public static readonly Color CloseButtonBackColor = WindowsClientExtensions.TryGetColor(ClientResourceManager.Instance, "ThemeCloseButtonBackColor");
    /// <summary>
    /// Hover and pressed variants are 20 up and 20 down from the resource color and depend on it
    /// being initialized first, as above.
    /// </summary>
    public static readonly Color CloseButtonMouseOverBackColor = WindowsClientExtensions.Lighten(Theme.CloseButtonBackColor, 20f);
    public static readonly Color CloseButtonMouseDownBackColor = WindowsClientExtensions.Lighten(Theme.CloseButtonBackColor, -20f);
    public static readonly Color ControlButtonBackColor = Theme.MainBaseColor;
    public static readonly Color ControlButtonInactiveBackColor = Theme.MainBaseColor;
    public static readonly Color ControlButtonMouseOverBackColor = Color.FromArgb(55, 102, 180);
    public static readonly Color ControlButtonMouseDownBackColor = Color.FromArgb(45, 92, 170);
    public static readonly Color ControlPanelBackColor = WindowsClientExtensions.CreateGray(byte.MaxValue);
    public static readonly Color ButtonBackColor = WindowsClientExtensions.CreateGray(230);
    public static readonly Color ButtonForeColor = WindowsClientExtensions.CreateGray(0);
    public static readonly Color ButtonDisabledBackColor = WindowsClientExtensions.CreateGray(220);
    public static readonly Color ButtonDisabledForeColor = WindowsClientExtensions.CreateGray(125);
    public static readonly Color ButtonHoverBackColor = Color.FromArgb(204, 220, 226);
    public static readonly Color ButtonHoverForeColor = WindowsClientExtensions.CreateGray(0);
    /// <summary>
    /// Selected and active buttons reuse the hover color darkened by 5 and 10, keeping all three
    /// states in one hue.
    /// </summary>
    public static readonly Color ButtonSelectedBackColor = WindowsClientExtensions.Lighten(Theme.ButtonHoverBackColor, -5f);
    public static readonly Color ButtonSelectedForeColor = WindowsClientExtensions.CreateGray(125);
    public static readonly Color ButtonActiveBackColor = WindowsClientExtensions.Lighten(Theme.ButtonHoverBackColor, -10f);
    public static readonly Color ButtonActiveForeColor = WindowsClientExtensions.CreateGray(0);
    /// <summary>
    /// Keeps RGB and scales alpha to 0.3, so disabled images draw at 30% opacity.
    /// </summary>
    public static readonly ColorMatrix ButtonDisabledImageColorMatrix = Theme.CreateMultiplierColorMatrix(1f, 1f, 1f, 0.3f);
    public static readonly Size TitleMeasureAdjustment = new Size(1, 0);
    /// <summary>
    /// Zoom steps in ascending order, with 1.0 (no zoom) at index 3.
    /// </summary>
    public static readonly float[] StandardZoomScales = new float[7] {
      0.33f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f
    };
    /// <summary>
    /// Scales RGB to 30% with full alpha, darkening images under the pointer.
    /// </summary>
    public static readonly ColorMatrix ToolStripItemHoverImageColorMatrix = Theme.CreateMultiplierColorMatrix(0.3f, 0.3f, 0.3f, 1f);
    /// <summary>
    /// Zero RGB with full alpha turns every image pixel black while keeping its transparency.
    /// </summary>
    public static readonly ColorMatrix DockButtonImageColorMatrix = Theme.CreateMultiplierColorMatrix(0.0f, 0.0f, 0.0f, 1f);
    public static readonly int ShowDropDownAfterMilliseconds = 0;
    public static readonly Padding LabelPanelPadding = new Padding(5);

    /// <summary>
    /// Builds a diagonal 5×5 GDI+ matrix: each channel is multiplied by its own factor, with no
    /// mixing between channels and a zero translation row. The last diagonal entry stays 1 as the
    /// matrix format requires.
    /// </summary>
    public static ColorMatrix CreateMultiplierColorMatrix(float redMultiplier, float greenMultiplier, float blueMultiplier, float alphaMultiplier) => new ColorMatrix(new float[5][] {
      new float[5] {
        redMultiplier,
        0.0f,
        0.0f,
        0.0f,
        0.0f
      },
      new float[5] {
        0.0f,
        greenMultiplier,
        0.0f,
        0.0f,
        0.0f
      },
      new float[5] {
        0.0f,
        0.0f,
        blueMultiplier,
        0.0f,
        0.0f
      },
      new float[5] {
        0.0f,
        0.0f,
        0.0f,
        alphaMultiplier,
        0.0f
      },
      new float[5] {
        0.0f,
        0.0f,
        0.0f,
        0.0f,
        1f
      }
    });

    /// <summary>
    /// Dims an image only near both ends of the animation. For position p, d = |0.5 − p| and dim =
    /// clamp(20d − 8.5, 0, 1); RGB becomes 1 − dim/2. p = 0.5 gives dim 0 and full color, which
    /// holds for all p from 0.075 to 0.925. p = 0.05 gives d 0.45, dim 0.5 and RGB 0.75. At p ≤
    /// 0.025 or p ≥ 0.975, dim reaches 1 and RGB reaches 0.5.
    /// </summary>
    public static ColorMatrix GetToolStripItemNotifyingImageColorMatrix(float animationPosition) {
      float num1 = Math.Abs(0.5f - animationPosition);
      float num2 = Math.Max(0f, Math.Min(1f, 20f * num1 - 8.5f));
      return Theme.CreateMultiplierColorMatrix(1f - num2 * 0.5f, 1f - num2 * 0.5f, 1f - num2 * 0.5f, 1f);
    }

    /// <summary>
    /// Each call creates a new brush, which the caller must dispose. The 1 px wide rectangle sets
    /// only the vertical extent; the two empty colors are replaced by InterpolationColors.
    /// </summary>
    public static Brush CreateBarBrush(int height) => (Brush)new LinearGradientBrush(new Rectangle(0, 0, 1, height), Color.Empty, Color.Empty, LinearGradientMode.Vertical) {
      // The two stops at 0.5 make a hard edge: the top half fades from +16 to +8, then the color
      // jumps to −8 and fades to −16 at the bottom.
      InterpolationColors = new ColorBlend(4) {
        Positions = new float[4] {
          0.0f,
          0.5f,
          0.5f,
          1f
        },
        Colors = new Color[4] {
          Theme.BarBaseColor.Lighten(16f),
          Theme.BarBaseColor.Lighten(8f),
          Theme.BarBaseColor.Lighten(-8f),
          Theme.BarBaseColor.Lighten(-16f)
        }
      }
    };

    /// <summary>
    /// Creates one command button per (command, argument) tuple, in order; an empty call returns an
    /// empty row.
    /// </summary>
    public static DistributedLayoutPanel CreateHorizontalButtonPanel(params Tuple<Command, object>[] commands) {
      Theme.HorizontalButtonPanel horizontalButtonPanel = new Theme.HorizontalButtonPanel() {
        LayoutOrientation = Orientation.Horizontal,
        BorderEdges = BorderEdges.Inner
      };
      // This is a CommandButtonPanel array typed as Control[]; storing any other control type in
      // it would throw ArrayTypeMismatchException.
      Control[] controls = new CommandButtonPanel[commands.Length];

      for (int i = 0; i<commands.Length; i++) {
        Tuple<Command, object> command = commands[i];
        CommandButtonPanel commandButtonPanel = new CommandButtonPanel(command.Item1, command.Item2);
        controls[i] = (Control)commandButtonPanel;
      }
      horizontalButtonPanel.Controls.AddRange(controls);
      return (DistributedLayoutPanel)horizontalButtonPanel;
    }

    /// <summary>
    /// Button row whose labels hide their text in the Compact layout and show it in any other
    /// layout.
    /// </summary>
    private class HorizontalButtonPanel : DistributedLayoutPanel {
      public HorizontalButtonPanel() => ClampPreferredSize = true;

      private void SyncWithLayoutType(LayoutType layoutType) {
        foreach (LabelPanel control in this.Controls.OfType<LabelPanel>()) {
          control.HideText = layoutType == LayoutType.Compact;
        }
      }

      /// <summary>
      /// Reads the layout from the first LabelPanel child: hidden text means Compact. With no
      /// LabelPanel children, FirstOrDefault returns false and the result is Normal.
      /// </summary>
      protected LayoutType CurrentLayoutType {
        get {
          IEnumerable<LabelPanel> childsAsLabelPanel = (IEnumerable<LabelPanel>)this.Controls.OfType<LabelPanel>();
          IEnumerable<bool> childHideText = childsAsLabelPanel.Select((c) => c.HideText);
          return childHideText.FirstOrDefault<bool>() ? LayoutType.Compact : LayoutType.Normal;
        }
      }
      protected override void OnLayoutReal(LayoutEventArgs e) {
        // Reconciles the row's layout type with its ancestors, passing SyncWithLayoutType to
        // switch text visibility, before the base layout places the children.
        this.SyncLayoutTypeWithAncestors(this.CurrentLayoutType, new Proc<LayoutType>(this.SyncWithLayoutType));
        base.OnLayoutReal(e);
      }

      /// <summary>
      /// Measures inside InvokeWithTemporaryAncestorsLayoutType with the current layout type and
      /// the same sync callback, so the preferred size is computed with the text visibility that
      /// the current layout type gives.
      /// </summary>
      public override Size GetPreferredSize(Size proposedSize) => this.InvokeWithTemporaryAncestorsLayoutType<Size>(
        this.CurrentLayoutType,
        (Func<Size>)(() => base.GetPreferredSize(proposedSize)),
        new Proc<LayoutType>(this.SyncWithLayoutType)
      );
    }
  }
}
