using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Shows the remote screen: a 24-bit copy of the remote desktop that the screen renderer
    /// writes into (IBlittable), drawn at ScreenScale from ScreenCropBounds, with the remote
    /// cursor on top. Keys and mouse go to the owner through the usual control events.
    /// </summary>
    public class ScreenPanel : Control, IBlittable
    {
        static readonly PixelModel ScreenPixelModel = new BgrPixelModel24(24);

        readonly object screenLock = new object();
        Bitmap screenBitmap;
        Size screenSize;
        Rectangle screenCropBounds;
        float screenScale = 1;
        bool screenEnabled = true;
        Cursor remoteCursor;
        Point remoteCursorPosition;
        bool remoteCursorVisible;

        public ScreenPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            TabStop = true;
            // Until the remote desktop is known the panel shows a black screen of the local one's
            // size, so the form measures its frame around a panel that isn't empty.
            screenSize = Screen.PrimaryScreen.Bounds.Size;
            screenCropBounds = new Rectangle(Point.Empty, screenSize);
        }

        public event EventHandler ViewportChanged;

        /// <summary>
        /// Size of the remote desktop; a new size starts from a black screen.
        /// </summary>
        public Size ScreenSize
        {
            get { return screenSize; }
            set
            {
                lock (screenLock)
                {
                    if (screenSize == value && screenBitmap != null)
                        return;

                    screenSize = value;
                    var oldScreenBitmap = screenBitmap;
                    screenBitmap = value.Width > 0 && value.Height > 0 ? new Bitmap(value.Width, value.Height, PixelFormat.Format24bppRgb) : null;
                    oldScreenBitmap.DisposeQuietly();
                }

                OnViewportChanged();
            }
        }

        /// <summary>
        /// The part of the remote desktop shown, e.g. one monitor.
        /// </summary>
        public Rectangle ScreenCropBounds
        {
            get { return screenCropBounds; }
            set
            {
                screenCropBounds = value;
                OnViewportChanged();
            }
        }

        public float ScreenScale
        {
            get { return screenScale; }
            set
            {
                screenScale = value;
                OnViewportChanged();
            }
        }

        public Size ScaledScreenCropSize
        {
            get { return Size.Round(new SizeF(screenCropBounds.Width * screenScale, screenCropBounds.Height * screenScale)); }
        }

        public bool ScreenEnabled
        {
            get { return screenEnabled; }
            set
            {
                if (screenEnabled != value)
                {
                    screenEnabled = value;
                    Invalidate();
                }
            }
        }

        public Cursor RemoteCursor
        {
            get { return remoteCursor; }
        }

        public Point RemoteCursorPosition
        {
            get { return remoteCursorPosition; }
        }

        /// <summary>
        /// Where the scaled crop is drawn: centred when the panel is larger than it.
        /// </summary>
        Point ScreenOrigin
        {
            get
            {
                var scaledSize = ScaledScreenCropSize;
                return new Point(Math.Max(0, (ClientSize.Width - scaledSize.Width) / 2), Math.Max(0, (ClientSize.Height - scaledSize.Height) / 2));
            }
        }

        public PointF PointToRemoteScreen(Point point)
        {
            var origin = ScreenOrigin;
            return new PointF(screenCropBounds.X + (point.X - origin.X) / screenScale, screenCropBounds.Y + (point.Y - origin.Y) / screenScale);
        }

        Rectangle RemoteToPanel(Rectangle remoteBounds)
        {
            var origin = ScreenOrigin;
            return Rectangle.FromLTRB(
                origin.X + (int)Math.Floor((remoteBounds.Left - screenCropBounds.X) * screenScale),
                origin.Y + (int)Math.Floor((remoteBounds.Top - screenCropBounds.Y) * screenScale),
                origin.X + (int)Math.Ceiling((remoteBounds.Right - screenCropBounds.X) * screenScale),
                origin.Y + (int)Math.Ceiling((remoteBounds.Bottom - screenCropBounds.Y) * screenScale));
        }

        /// <summary>
        /// The part of the remote desktop the panel shows now.
        /// </summary>
        public RectangleF GetRemoteScreenViewport()
        {
            var topLeft = PointToRemoteScreen(Point.Empty);
            var viewport = new RectangleF(topLeft, new SizeF(ClientSize.Width / screenScale, ClientSize.Height / screenScale));
            viewport.Intersect(screenCropBounds);
            return viewport;
        }

        /// <summary>
        /// A copy of the shown part of the remote screen.
        /// </summary>
        public Bitmap CopyScreen()
        {
            lock (screenLock)
            {
                var bounds = Rectangle.Intersect(screenCropBounds, new Rectangle(Point.Empty, screenSize));
                if (screenBitmap == null || bounds.Width <= 0 || bounds.Height <= 0)
                    return new Bitmap(Math.Max(1, screenCropBounds.Width), Math.Max(1, screenCropBounds.Height));

                return screenBitmap.Clone(bounds, PixelFormat.Format24bppRgb);
            }
        }

        public IBitmapData AcquireBits(CoreRect bounds)
        {
            lock (screenLock)
            {
                if (screenBitmap == null)
                    return null;

                var bitmapData = screenBitmap.LockBits(bounds.ToRectangle(), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                return new LockedBits(bitmapData, bounds);
            }
        }

        public void ReleaseBits(IBitmapData bitmapData)
        {
            var lockedBits = (LockedBits)bitmapData;

            lock (screenLock)
                if (screenBitmap != null)
                    screenBitmap.UnlockBits(lockedBits.BitmapData);

            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)(() => Invalidate(RemoteToPanel(lockedBits.Bounds.ToRectangle()))));
        }

        public void SetRemoteCursor(Cursor cursor, Point position)
        {
            var oldBounds = GetRemoteCursorBounds();
            remoteCursor = cursor;
            remoteCursorPosition = position;
            remoteCursorVisible = true;
            InvalidateRemoteCursor(oldBounds);
        }

        public void ClearRemoteCursor()
        {
            var oldBounds = GetRemoteCursorBounds();
            remoteCursorVisible = false;
            InvalidateRemoteCursor(oldBounds);
        }

        Rectangle GetRemoteCursorBounds()
        {
            if (!remoteCursorVisible || remoteCursor == null)
                return Rectangle.Empty;

            return RemoteToPanel(new Rectangle(remoteCursorPosition - (Size)remoteCursor.HotSpot, remoteCursor.Size));
        }

        void InvalidateRemoteCursor(Rectangle oldBounds)
        {
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)delegate
                {
                    Invalidate(oldBounds);
                    Invalidate(GetRemoteCursorBounds());
                });
        }

        void OnViewportChanged()
        {
            Invalidate();
            ViewportChanged.RaiseEvent(this, EventArgs.Empty);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            OnViewportChanged();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Every key goes to the remote side, arrows and Tab included.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);

            lock (screenLock)
            {
                if (screenBitmap != null)
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.DrawImage(screenBitmap, new Rectangle(ScreenOrigin, ScaledScreenCropSize), screenCropBounds, GraphicsUnit.Pixel);
                }
            }

            if (remoteCursorVisible && remoteCursor != null)
                remoteCursor.Draw(e.Graphics, GetRemoteCursorBounds());

            // Without control the picture is shown dimmed.
            if (!screenEnabled)
                using (var brush = new SolidBrush(Color.FromArgb(96, Color.Black)))
                    e.Graphics.FillRectangle(brush, ClientRectangle);

            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                lock (screenLock)
                    screenBitmap.DisposeQuietly();

            base.Dispose(disposing);
        }

        class LockedBits : IBitmapData
        {
            public LockedBits(BitmapData bitmapData, CoreRect bounds)
            {
                BitmapData = bitmapData;
                Bounds = bounds;
            }

            public BitmapData BitmapData { get; private set; }
            public CoreRect Bounds { get; private set; }
            public PixelModel PixelModel { get { return ScreenPixelModel; } }
            public int Width { get { return BitmapData.Width; } }
            public int Height { get { return BitmapData.Height; } }
            public int Stride { get { return BitmapData.Stride; } }
            public IntPtr Scan0 { get { return BitmapData.Scan0; } }
        }
    }
}
