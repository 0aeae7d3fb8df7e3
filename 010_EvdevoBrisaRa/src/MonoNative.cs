using System;
using System.Runtime.InteropServices;
using Evdevo.BrisaRa;

// Bindings to the C libraries the Mono toolkits call. Each class gives the library's constants and
// structures, and an Instance built by the toolkit from the nested Functions interface: by P/Invoke
// for the system libraries, through the loaded library's function addresses for FFmpeg.
namespace MonoNative
{
  public static unsafe class libc
  {
    public const int IPPROTO_TCP = 6;

    // Linux option numbers; TCP_KEEPALIVE is the macOS option.
    public const int TCP_KEEPIDLE = 4;
    public const int TCP_KEEPINTVL = 5;
    public const int TCP_USER_TIMEOUT = 18;
    public const int TCP_KEEPALIVE = 0x10;

    public interface Functions
    {
      int setsockopt(int socket, int level, int optname, int* optval, int optlen);
      int kill(int pid, int sig);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitPlatformInvokeProxy(typeof(Functions), "libc");
  }

  public static unsafe class libdl
  {
    public interface Functions
    {
      IntPtr dlopen(byte* filename, int flag);
      IntPtr dlsym(IntPtr handle, byte* symbol);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitPlatformInvokeProxy(typeof(Functions), Toolkit.Instance.GetOperatingSystemFamily() == PlatformID.MacOSX ? "libdl.dylib" : "libdl.so.2");
  }

  public static unsafe class libresolv
  {
    public enum ns_sect
    {
      ns_s_qd,
      ns_s_an,
      ns_s_ns,
      ns_s_ar
    }

    /// <summary>
    /// Parsed message header, as glibc's arpa/nameser.h lays it out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ns_msg
    {
      IntPtr _msg;
      IntPtr _eom;
      ushort _id;
      ushort _flags;
      public fixed ushort counts[4];
      IntPtr _section0;
      IntPtr _section1;
      IntPtr _section2;
      IntPtr _section3;
      ns_sect _sect;
      int _rrnum;
      IntPtr _msg_ptr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ns_rr
    {
      fixed byte name[1025];
      ushort type;
      ushort rr_class;
      uint ttl;
      ushort rdlength;
      IntPtr rdata;
    }

    public interface Functions
    {
      int __res_search(byte* dname, int @class, int type, byte* answer, int anslen);
      int ns_initparse(byte* msg, int msglen, ns_msg* handle);
      int ns_parserr(ns_msg* handle, ns_sect section, int rrnum, ns_rr* rr);
      int ns_sprintrr(ns_msg* handle, ns_rr* rr, byte* name_ctx, byte* origin, byte* buf, IntPtr buflen);
    }

    public static readonly Functions Instance = (Functions)Toolkit.Instance.BuildEmitPlatformInvokeProxy(typeof(Functions), "libresolv.so.2");
  }
}
