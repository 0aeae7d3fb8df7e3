using System;
using System.Runtime.InteropServices;
using Evdevo.BrisaRa;

// Bindings to the FFmpeg libraries, loaded from the system's library path and called through their
// function addresses. Structures give only the fields used, at their offsets in FFmpeg 5.1
// (libavformat 59, libavcodec 59, libavutil 57, libswscale 6) on 64-bit Linux.
namespace MonoNative
{
  public enum PixelFormat
  {
    YUV420P = 0,
    BGR0 = 121
  }

  public enum AVMediaType
  {
    AVMEDIA_TYPE_VIDEO = 0
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct AVRational
  {
    public int num;
    public int den;
  }

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct AVCodecContext
  {
    [FieldOffset(12)] public AVMediaType codec_type;
    [FieldOffset(24)] public int codec_id;
    [FieldOffset(56)] public long bit_rate;
    [FieldOffset(76)] public int flags;
    [FieldOffset(100)] public AVRational time_base;
    [FieldOffset(116)] public int width;
    [FieldOffset(120)] public int height;
    [FieldOffset(132)] public int gop_size;
    [FieldOffset(136)] public PixelFormat pix_fmt;
    [FieldOffset(260)] public int me_range;
    [FieldOffset(416)] public float qcompress;
    [FieldOffset(424)] public int qmin;
    [FieldOffset(428)] public int qmax;
    [FieldOffset(432)] public int max_qdiff;
  }

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct AVFrame
  {
    [FieldOffset(0)] public byte* data;
    [FieldOffset(64)] public int linesize;
    [FieldOffset(136)] public long pts;
  }

  [StructLayout(LayoutKind.Explicit, Size = 104)]
  public unsafe struct AVPacket
  {
    [FieldOffset(8)] public long pts;
    [FieldOffset(16)] public long dts;
    [FieldOffset(36)] public int stream_index;
    [FieldOffset(64)] public long duration;
  }

  public static unsafe class libavformat
  {
    [Flags]
    public enum OutputFormatFlags
    {
      NoFile = 0x1,
      GlobalHeader = 0x40
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVOutputFormat
    {
      [FieldOffset(36)] public int video_codec;
      [FieldOffset(44)] public OutputFormatFlags flags;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVFormatContext
    {
      [FieldOffset(16)] public AVOutputFormat* oformat;
      [FieldOffset(32)] public void* pb;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVStream
    {
      [FieldOffset(0)] public int index;
      [FieldOffset(16)] public AVRational time_base;
      [FieldOffset(208)] public void* codecpar;
    }

    public interface Functions
    {
      int avformat_alloc_output_context2(AVFormatContext** ctx, AVOutputFormat* oformat, byte* format_name, byte* filename);
      AVStream* avformat_new_stream(AVFormatContext* s, void* c);
      int avio_open(void** s, byte* url, int flags);
      int avformat_write_header(AVFormatContext* s, void** options);
      int av_interleaved_write_frame(AVFormatContext* s, AVPacket* pkt);
      int av_write_trailer(AVFormatContext* s);
      int avio_close(void* s);
      void avformat_free_context(AVFormatContext* s);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitCalliProxy(typeof(Functions), Toolkit.Instance.LoadNativeLibraryFromDisk("libavformat.so.59"));
  }

  public static unsafe class libavcodec
  {
    /// <summary>
    /// The picture fields at the start of a frame, in the FFmpeg versions that still had it.
    /// </summary>
    public struct AVPicture
    {
    }

    public interface Functions
    {
      AVFrame* avcodec_alloc_frame();
      int avpicture_fill(AVPicture* picture, IntPtr ptr, PixelFormat pix_fmt, int width, int height);
      void* avcodec_find_encoder(int id);
      AVCodecContext* avcodec_alloc_context3(void* codec);
      int avcodec_open2(AVCodecContext* avctx, void* codec, void** options);
      int avcodec_parameters_from_context(void* par, AVCodecContext* codec);
      int avcodec_send_frame(AVCodecContext* avctx, AVFrame* frame);
      int avcodec_receive_packet(AVCodecContext* avctx, AVPacket* avpkt);
      void av_packet_unref(AVPacket* pkt);
      void avcodec_free_context(AVCodecContext** avctx);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitCalliProxy(typeof(Functions), Toolkit.Instance.LoadNativeLibraryFromDisk("libavcodec.so.59"));
  }

  public static unsafe class libavutil
  {
    public interface Functions
    {
      void av_free(void* ptr);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitCalliProxy(typeof(Functions), Toolkit.Instance.LoadNativeLibraryFromDisk("libavutil.so.57"));
  }

  public static unsafe class libswscale
  {
    public struct SwsContext
    {
    }

    public interface Functions
    {
      SwsContext* sws_getContext(int srcW, int srcH, PixelFormat srcFormat, int dstW, int dstH, PixelFormat dstFormat, int flags, void* srcFilter, void* dstFilter, double* param);
      int sws_scale(SwsContext* c, byte** srcSlice, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride);
      void sws_freeContext(SwsContext* swsContext);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitCalliProxy(typeof(Functions), Toolkit.Instance.LoadNativeLibraryFromDisk("libswscale.so.6"));
  }
}
