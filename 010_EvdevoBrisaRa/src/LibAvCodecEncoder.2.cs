using System;
using System.Text;
using MonoNative;

namespace Evdevo.BrisaRa
{
  public unsafe partial class LibAvCodecEncoder
  {
    private const int AVERROR_EAGAIN = -11;
    private const int AVERROR_EOF = -541478725;

    private libavformat.AVStream* _stream;
    private AVCodecContext* _codecContext;

    /// <summary>
    /// Screen pixels go in as 32-bit BGR and are converted to YUV 4:2:0 for the codec the container
    /// names, so width and height should be even.
    /// </summary>
    public void StartEncoding(string filePath, int width, int height)
    {
      _screenBitmap = new RawBitmap(new BgrPixelModel24(32), width, height);

      // The frames come first, so a missing conversion fails before any file is created.
      _rgbFrame = CreateFrame(_screenBitmap.Scan0, PixelFormat.BGR0, width, height);
      _yuvFrameData = new NativeMemoryMinder(false, width * height * 3 / 2);
      _yuvFrame = CreateFrame(_yuvFrameData.Pointer, PixelFormat.YUV420P, width, height);

      // Flag 4 is bicubic scaling.
      _swsContext = libswscale.Instance.sws_getContext(width, height, PixelFormat.BGR0, width, height, PixelFormat.YUV420P, 4, null, null, null);

      fixed (byte* filePathBytes = Encoding.UTF8.GetBytes(filePath.AssertArgumentNonNull() + '\0'))
      {
        libavformat.AVFormatContext* formatContext;
        DemandResult(libavformat.Instance.avformat_alloc_output_context2(&formatContext, null, null, filePathBytes), "AllocOutputContext");
        _formatContext = formatContext;

        _stream = libavformat.Instance.avformat_new_stream(_formatContext, null);

        var codec = libavcodec.Instance.avcodec_find_encoder(_formatContext->oformat->video_codec);
        _codecContext = libavcodec.Instance.avcodec_alloc_context3(codec);
        ConfigureCodecContext(_codecContext, width, height, PixelFormat.YUV420P);

        DemandResult(libavcodec.Instance.avcodec_open2(_codecContext, codec, null), "OpenCodec");
        DemandResult(libavcodec.Instance.avcodec_parameters_from_context(_stream->codecpar, _codecContext), "CopyCodecParameters");
        _stream->time_base = _codecContext->time_base;

        // Flag 2 opens the file for writing.
        if ((_formatContext->oformat->flags & libavformat.OutputFormatFlags.NoFile) == 0)
          DemandResult(libavformat.Instance.avio_open(&_formatContext->pb, filePathBytes, 2), "OpenFile");

        DemandResult(libavformat.Instance.avformat_write_header(_formatContext, null), "WriteHeader");
      }
    }

    /// <summary>
    /// Encodes the screen bitmap with the cursor drawn over it; the cursor is taken out again
    /// afterwards so the next screen update starts from the plain screen.
    /// </summary>
    public void WriteFrame(int frameIndex)
    {
      var cursorBounds = new CoreRect();

      if (_cursor != null)
      {
        cursorBounds = CoreRect.Intersect(new CoreRect(_cursorPosition - _cursor.HotSpot, new CoreSize(_cursor.Bitmap.Width, _cursor.Bitmap.Height)), new CoreRect(0, 0, _screenBitmap.Width, _screenBitmap.Height));
        CopyPixels(_screenBitmap, cursorBounds.Location, _cursorBackBuffer, new CorePoint(), cursorBounds.Size);
        CopyPixels(_cursor.Bitmap, cursorBounds.Location - (_cursorPosition - _cursor.HotSpot), _screenBitmap, cursorBounds.Location, cursorBounds.Size);
      }

      try
      {
        libswscale.Instance.sws_scale(_swsContext, &_rgbFrame->data, &_rgbFrame->linesize, 0, _screenBitmap.Height, &_yuvFrame->data, &_yuvFrame->linesize);
      }
      finally
      {
        if (_cursor != null)
          CopyPixels(_cursorBackBuffer, new CorePoint(), _screenBitmap, cursorBounds.Location, cursorBounds.Size);
      }

      _yuvFrame->pts = frameIndex;
      WriteFrameOrFlush(_yuvFrame);
    }

    /// <summary>
    /// Sends a frame, or with null asks for the frames the codec still holds, and writes the
    /// packets that come out. Returns false once a flush has drained the codec.
    /// </summary>
    private bool WriteFrameOrFlush(AVFrame* frame)
    {
      if (_codecContext == null)
        return false;

      var result = libavcodec.Instance.avcodec_send_frame(_codecContext, frame);

      if (result != AVERROR_EOF)
        DemandResult(result, "SendFrame");

      var packet = stackalloc byte[sizeof(AVPacket)];

      while (true)
      {
        result = libavcodec.Instance.avcodec_receive_packet(_codecContext, (AVPacket*)packet);

        if (result == AVERROR_EAGAIN)
          return true;

        if (result == AVERROR_EOF)
        {
          fixed (AVCodecContext** codecContext = &_codecContext)
            libavcodec.Instance.avcodec_free_context(codecContext);

          return false;
        }

        DemandResult(result, "ReceivePacket");
        WritePacket((AVPacket*)packet);

        if (frame == null)
          return true;
      }
    }

    private void WritePacket(AVPacket* packet)
    {
      // Codec time is counted in frames; the stream's time base may have been changed by the
      // container when the header was written.
      var codecTimeBase = _codecContext->time_base;
      var streamTimeBase = _stream->time_base;
      packet->pts = packet->pts * codecTimeBase.num * streamTimeBase.den / ((long)codecTimeBase.den * streamTimeBase.num);
      packet->dts = packet->dts * codecTimeBase.num * streamTimeBase.den / ((long)codecTimeBase.den * streamTimeBase.num);
      packet->duration = packet->duration * codecTimeBase.num * streamTimeBase.den / ((long)codecTimeBase.den * streamTimeBase.num);
      packet->stream_index = _stream->index;

      try
      {
        DemandResult(libavformat.Instance.av_interleaved_write_frame(_formatContext, packet), "WritePacket");
      }
      finally
      {
        libavcodec.Instance.av_packet_unref(packet);
      }
    }

    private static void CopyPixels(RawBitmap source, CorePoint sourceLocation, RawBitmap target, CorePoint targetLocation, CoreSize size)
    {
      var bytesPerPixel = source.PixelModel.BytesPerPixel;

      for (var y = 0; y < size.Height; y++)
      {
        var sourceRow = (byte*)source.Scan0 + (sourceLocation.Y + y) * source.Stride + sourceLocation.X * bytesPerPixel;
        var targetRow = (byte*)target.Scan0 + (targetLocation.Y + y) * target.Stride + targetLocation.X * bytesPerPixel;

        for (var i = 0; i < size.Width * bytesPerPixel; i++)
          targetRow[i] = sourceRow[i];
      }
    }
  }
}
