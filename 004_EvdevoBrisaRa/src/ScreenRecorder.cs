/*
 * Records a live screen image into a compressed AVI video at four frames per second, drawing the
 * cursor into each written frame. Start builds a 24-bit native bitmap sized from the first frame,
 * opens the file with a compressed video stream and copies the first frame in. After that, callers
 * change the bitmap through AcquireBits/ReleaseBits, MoveBits and TrySetCursor. Before each
 * change, CheckPendingFrame writes the previous quarter-second slot's frame if the clock has moved
 * on. Stop flushes the remaining frames and releases every native handle. All of this state is
 * guarded by screenLock.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa
{
    public class ScreenRecorder : IDisposable, IBlittable
    {
        /// <summary>
        /// Handles for the AVI file, its raw stream and the compressed stream; a nonzero
        /// pcompstream is what IsRecording tests.
        /// </summary>
        IntPtr pfile;
        IntPtr pstream;
        IntPtr pcompstream;
        NativeBitmap screenBitmap;
        Cursor cursor;
        CorePoint cursorPosition;
        /// <summary>
        /// Holds the screen pixels under the cursor so the cursor can be drawn for a frame and then
        /// erased; it is recreated only when a larger cursor needs more room.
        /// </summary>
        NativeBitmap cursorBackBuffer;
        DateTime startTime;
        /// <summary>
        /// Quarter-second slot whose frame is not yet written; -1 is treated as nothing pending.
        /// </summary>
        int pendingFrameIndex;

        /// <summary>
        /// Held by every public member; AcquireBits keeps it held until ReleaseBits.
        /// </summary>
        object screenLock;

        public ScreenRecorder()
        {
            screenLock = new object();
        }

        ~ScreenRecorder()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the finalizer and Dispose release native resources only while a recording is still
        /// open.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            lock (screenLock)
            {
                if (IsRecording)
                    CleanUp();
            }
        }

        public bool IsRecording { get { return (pcompstream != IntPtr.Zero); } }

        public void Start(string filePath, IBitmapData firstFrameBits, Cursor cursor, CorePoint cursorPosition)
        {
            lock (screenLock)
            {
                filePath.AssertArgumentNonNull();
                firstFrameBits.AssertArgumentNonNull();
                IsRecording.AssertFalse();

                var screenBitmapInfo = NativeBitmap.GetBitmapInfo(24, firstFrameBits.Width, firstFrameBits.Height, false);
                screenBitmap = NativeBitmap.CreateBitmap(screenBitmapInfo);
                this.cursor = cursor;
                this.cursorPosition = cursorPosition;

                var streamInfo = new HostNativeMethods.AVISTREAMINFO();
                streamInfo.fccType = (uint)HostNativeMethods.mmioStringToFOURCC("vids", 0);
                streamInfo.dwScale = 1;
                // Rate over scale gives 4 frames per second, matching the multiplier in
                // GetCurrentFrameIndex.
                streamInfo.dwRate = 4;
                streamInfo.rcFrame.bottom = screenBitmap.Height;
                streamInfo.rcFrame.right = screenBitmap.Width;
                streamInfo.szName = new ushort[64];

                var compressOptions = new HostNativeMethods.AVICOMPRESSOPTIONS();
                compressOptions.fccType = (uint)HostNativeMethods.mmioStringToFOURCC("vids", 0);
                compressOptions.fccHandler = (uint)HostNativeMethods.mmioStringToFOURCC("msvc", 0);
                compressOptions.dwFlags = 12;
                // One keyframe per 40 frames, that is one every 10 seconds at 4 frames per second.
                compressOptions.dwKeyFrameEvery = 40;
                compressOptions.dwQuality = 8000;

                try
                {
                    HostNativeMethods.AVIFileInit();
                    HostNativeMethods.AVIFileOpen(out pfile, filePath, 4097, 0).AssertWin32ResultZero();
                    HostNativeMethods.AVIFileCreateStream(pfile, out pstream, ref streamInfo).AssertWin32ResultZero();
                    HostNativeMethods.AVIMakeCompressedStream(out pcompstream, pstream, ref compressOptions, IntPtr.Zero).AssertWin32ResultZero();
                    HostNativeMethods.AVIStreamSetFormat(pcompstream, 0, ref screenBitmapInfo, screenBitmapInfo.bmiHeader.biSize).AssertWin32ResultZero();
                    // The clock starts only after the stream is ready, and slot 0 becomes the
                    // pending frame holding the copied first image.
                    startTime = DateTime.Now;
                    pendingFrameIndex = 0;
                    var screenBits = screenBitmap.AcquireBits(new CoreRect(0, 0, screenBitmap.Width, screenBitmap.Height));
                    try
                    {
                        firstFrameBits.CopyPixels(screenBits);
                    }
                    finally
                    {
                        screenBitmap.ReleaseBits(screenBits);
                    }
                }
                catch
                {
                    // CleanUp skips handles that are still zero, so a failure at any step releases
                    // just what was opened before the exception is rethrown.
                    CleanUp();
                    throw;
                }
            }
        }

        public void Stop()
        {
            lock (screenLock)
            {
                IsRecording.AssertTrue();

                // After the pending frame is written, the current image is written again at the
                // present slot so the video lasts until Stop. Example: pending 7, stop at 2.6 s
                // gives slot 10, so frames 7 and 10 are written.
                if (pendingFrameIndex != -1)
                    WritePendingFrame();

                var frameIndex = GetCurrentFrameIndex();
                if (frameIndex != pendingFrameIndex)
                {
                    pendingFrameIndex = frameIndex;
                    WritePendingFrame();
                }

                CleanUp();
            }
        }

        public IBitmapData AcquireBits(CoreRect bounds)
        {
            // On success the lock stays held, and the same thread must call ReleaseBits. A null
            // result has already released it, so the caller must not call ReleaseBits.
            Monitor.Enter(screenLock);
            if (IsRecording)
            {
                // Flushes the earlier slot's frame before the caller changes the pixels.
                CheckPendingFrame();
                return screenBitmap.AcquireBits(bounds);
            }
            else
            {
                Monitor.Exit(screenLock);
                return null;
            }
        }

        public void ReleaseBits(IBitmapData bitmapData)
        {
            screenBitmap.ReleaseBits(bitmapData);
            Monitor.Exit(screenLock);
        }

        public void MoveBits(CorePoint fromLocation, CorePoint toLocation, CoreSize size)
        {
            lock (screenLock)
            {
                if (IsRecording)
                {
                    CheckPendingFrame();
                    screenBitmap.MoveBits(fromLocation, toLocation, size);
                }
            }
        }

        public void TrySetCursor(Cursor cursor, CorePoint cursorPosition)
        {
            lock (screenLock)
            {
                if (IsRecording)
                {
                    CheckPendingFrame();

                    this.cursor = cursor;
                    this.cursorPosition = cursorPosition;
                }
            }
        }

        /// <summary>
        /// Releases in reverse order of creation, then calls AVIFileExit to balance the AVIFileInit
        /// in Start.
        /// </summary>
        void CleanUp()
        {
            if (pcompstream != IntPtr.Zero)
            {
                HostNativeMethods.AVIStreamRelease(pcompstream);
                pcompstream = IntPtr.Zero;
            }

            if (pstream != IntPtr.Zero)
            {
                HostNativeMethods.AVIStreamRelease(pstream);
                pstream = IntPtr.Zero;
            }

            if (pfile != IntPtr.Zero)
            {
                HostNativeMethods.AVIFileRelease(pfile);
                pfile = IntPtr.Zero;
            }

            screenBitmap.DisposeQuietly();
            screenBitmap = null;

            cursorBackBuffer.DisposeQuietly();
            cursorBackBuffer = null;

            HostNativeMethods.AVIFileExit();
        }

        int GetCurrentFrameIndex()
        {
            // Example: 1.3 s after start gives 5.2, truncated to slot 5.
            return (int)((DateTime.Now - startTime).TotalSeconds * 4);
        }

        void CheckPendingFrame()
        {
            var frameIndex = GetCurrentFrameIndex();
            // Changes made within one slot merge into a single frame; only a slot change writes
            // the earlier state.
            if (pendingFrameIndex != -1 && pendingFrameIndex != frameIndex)
                WritePendingFrame();

            pendingFrameIndex = frameIndex;
        }

        void WritePendingFrame()
        {
            Rectangle cursorBounds = new Rectangle();
            if (cursor != null)
            {
                // Position minus hotspot gives the top-left corner; position (100,50) with hotspot
                // (4,2) gives (96,48).
                cursorBounds = new Rectangle(cursorPosition.X - cursor.HotSpot.X, cursorPosition.Y - cursor.HotSpot.Y, cursor.Size.Width, cursor.Size.Height);
                if (cursorBackBuffer == null || cursorBackBuffer.Width < cursor.Size.Width || cursorBackBuffer.Height < cursor.Size.Height)
                {
                    cursorBackBuffer.DisposeQuietly();
                    var cursorBitmapInfo = NativeBitmap.GetBitmapInfo(((PixelInfo)screenBitmap.PixelModel).BitsPerPixel, cursor.Size.Width, cursor.Size.Height, false);
                    cursorBackBuffer = NativeBitmap.CreateBitmap(cursorBitmapInfo);
                }

                // Saves the pixels the cursor will cover.
                NativeMethods.BitBlt(cursorBackBuffer.DeviceContextHandle, 0, 0, cursor.Size.Width, cursor.Size.Height, screenBitmap.DeviceContextHandle, cursorBounds.X, cursorBounds.Y, NativeMethods.TernaryRasterOperations.SRCCOPY);

                using (var graphics = Graphics.FromHdc(screenBitmap.DeviceContextHandle))
                    cursor.Draw(graphics, cursorBounds);
            }

            // The frame number is the time slot, so a frame's place in the video follows elapsed
            // time rather than how many writes came before it. Byte size is row stride times
            // height.
            HostNativeMethods.AVIStreamWrite(pcompstream, pendingFrameIndex, 1, screenBitmap.Data, screenBitmap.RowWidthBytes * screenBitmap.Height, 0, 0, 0);

            if (cursor != null)
            {
                // Restores the saved pixels so the cursor is not left in the screen bitmap for
                // later changes.
                NativeMethods.BitBlt(screenBitmap.DeviceContextHandle, cursorBounds.X, cursorBounds.Y, cursor.Size.Width, cursor.Size.Height, cursorBackBuffer.DeviceContextHandle, 0, 0, NativeMethods.TernaryRasterOperations.SRCCOPY);
            }
        }
    }
}
