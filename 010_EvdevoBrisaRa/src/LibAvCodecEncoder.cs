/*
 * Encodes captured screen frames into an MP4 video through the native FFmpeg libraries, holding
 * the format, scaling and frame objects as raw pointers that Dispose frees. Callers write pixels
 * into _screenBitmap through AcquireBits and ReleaseBits, and SetCursor registers the cursor to
 * draw. StopEncoding drains the encoder and then disposes, which writes the container trailer
 * before closing the output. Native results pass through DemandResult, which turns negative codes
 * into exceptions.
 */
using System;
using System.Diagnostics;
using MonoNative;

namespace Evdevo.BrisaRa
{
  public unsafe partial class LibAvCodecEncoder : FinalizeDisposable, IVideoFileEncoder, IBlittable
  {
    private libavformat.AVFormatContext* _formatContext;
    private libswscale.SwsContext* _swsContext;

    private AVFrame* _rgbFrame;

    private AVFrame* _yuvFrame;
    private NativeMemoryMinder _yuvFrameData;

    private byte[] _encodingOutBuffer;

    private RawCursor _cursor;
    private CorePoint _cursorPosition;

    private RawBitmap _screenBitmap;
    private RawBitmap _cursorBackBuffer;

    public string ContentType
    {
      get { return "video/mp4"; }
    }

    public string FileExtension
    {
      get { return ".mp4"; }
    }

    public int FramesPerSecond
    {
      get { return 4; }
    }

    protected override void Dispose(bool disposing)
    {
      // The trailer must be written and the I/O handle closed while pb is still valid, before the
      // format context is freed; each pointer is then nulled, so a repeated call skips it.
      if (_formatContext != null && _formatContext->pb != null)
      {
        libavformat.Instance.av_write_trailer(_formatContext);
        libavformat.Instance.avio_close(_formatContext->pb);
      }

      if (_formatContext != null)
        libavformat.Instance.avformat_free_context(_formatContext);

      _formatContext = null;

      if (_swsContext != null)
        libswscale.Instance.sws_freeContext(_swsContext);

      _swsContext = null;

      if (_yuvFrame != null)
        libavutil.Instance.av_free(_yuvFrame);

      _yuvFrame = null;

      if (_rgbFrame != null)
        libavutil.Instance.av_free(_rgbFrame);

      _rgbFrame = null;

      Extensions.DisposeQuietly(ref _yuvFrameData);
    }

    public void StopEncoding()
    {
      while (WriteFrameOrFlush(null)) ;

      Dispose(true);
    }

    private void ConfigureCodecContext(AVCodecContext* codecContext, int width, int height, PixelFormat pixelFormat)
    {
      codecContext->codec_id = _formatContext->oformat->video_codec;
      codecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;

      // A time base of 1/4 means one tick per frame, and gop_size 4*5 = 20 gives a keyframe every
      // 5 seconds.
      codecContext->time_base.den = FramesPerSecond;
      codecContext->time_base.num = 1;
      codecContext->width = width;
      codecContext->height = height;
      codecContext->pix_fmt = pixelFormat;
      codecContext->me_range = 16;
      codecContext->max_qdiff = 4;
      codecContext->qmin = 10;
      codecContext->qmax = 51;
      codecContext->qcompress = 0.6F;
      codecContext->gop_size = FramesPerSecond * 5;
      codecContext->bit_rate = 2000000;

      // Sets the codec's global-header flag whenever the container requires global headers.
      if ((_formatContext->oformat->flags & libavformat.OutputFormatFlags.GlobalHeader) != 0)
        codecContext->flags |= 0x400000;
    }

    private int DemandResult(int result, string operationName)
    {
      if (result < 0)
      {
        var error = string.Format("Error in {0}: {1}", operationName, result);

        Debug.WriteLine(error);

        throw new InvalidOperationException(operationName + ": " + result);
      }

      return result;
    }

    /// <summary>
    /// avpicture_fill points the frame's planes into the existing memory at scan0, so that buffer
    /// must outlive the frame.
    /// </summary>
    private AVFrame* CreateFrame(IntPtr scan0, PixelFormat pixelFormat, int width, int height)
    {
      var frame = libavcodec.Instance.avcodec_alloc_frame();

      DemandResult(libavcodec.Instance.avpicture_fill((libavcodec.AVPicture*)frame, scan0, pixelFormat, width, height), "PictureFill");

      return frame;
    }

    public long EstimateFileSize(int width, int height, TimeSpan duration)
    {
      // Assumes 0.05 bytes per pixel per second; for example, 1920x1080 for 60 s gives
      // 60*2073600*0.05 = 6220800 bytes. Negative durations give 0.
      return duration.Ticks >= 0 ? (long)(duration.TotalSeconds * width * height * 0.05) : 0;
    }

    public void SetCursor(object cursor, CorePoint position)
    {
      // Any non-RawCursor value clears _cursor but keeps the old back buffer; each RawCursor gets
      // a new back buffer that matches its bitmap's pixel model and size.
      _cursor = cursor as RawCursor;
      _cursorPosition = position;

      if (_cursor != null)
        _cursorBackBuffer = new RawBitmap(_cursor.Bitmap.PixelModel, _cursor.Bitmap.Width, _cursor.Bitmap.Height);
    }

    public IBitmapData AcquireBits(CoreRect bounds)
    {
      return _screenBitmap.AcquireBits(bounds);
    }

    public void ReleaseBits(IBitmapData bitmapData)
    {
      _screenBitmap.ReleaseBits(bitmapData);
    }
  }
}
