/*
 * Implements the general toolkit for Mono on Unix-like systems. TCP keepalive and timeout options
 * are set through libc setsockopt. macOS and ARM are detected from the file system, and both
 * answers are cached. A machine GUID is derived from a network adapter's hardware address, and
 * native libraries are loaded through dlopen and dlsym. Cryptography, tracing, threads and proxy
 * building are handed to separate classes, and resource libraries are written into DataDirectory
 * before loading and deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;

namespace Evdevo.BrisaRa
{
  public class MonoToolkit : Toolkit
  {
    /// <summary>
    /// Keepalive is always enabled. On macOS only TCP_KEEPALIVE is set. Elsewhere TCP_USER_TIMEOUT
    /// takes milliseconds, while TCP_KEEPINTVL and TCP_KEEPIDLE take whole seconds by integer
    /// division, so 30000 ms becomes 30 and 1500 ms becomes 1.
    /// </summary>
    public override void SetPlatformSocketOptions(Socket socket, int keepAliveTimeMillis, int keepAliveIntervalMillis, int unacknowledgedDataTimeoutMillis)
    {
      socket.AssertArgumentNonNull().SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

      if (Toolkit.Instance.GetOperatingSystemFamily() == PlatformID.MacOSX)
      {
        SetSocketOption(socket, MonoNative.libc.IPPROTO_TCP, MonoNative.libc.TCP_KEEPALIVE, keepAliveTimeMillis / 1000);
      }
      else
      {
        SetSocketOption(socket, MonoNative.libc.IPPROTO_TCP, MonoNative.libc.TCP_USER_TIMEOUT, unacknowledgedDataTimeoutMillis);
        SetSocketOption(socket, MonoNative.libc.IPPROTO_TCP, MonoNative.libc.TCP_KEEPINTVL, keepAliveIntervalMillis / 1000);
        SetSocketOption(socket, MonoNative.libc.IPPROTO_TCP, MonoNative.libc.TCP_KEEPIDLE, keepAliveTimeMillis / 1000);
      }
    }

    /// <summary>
    /// setsockopt gets the raw handle, the address of the optval parameter and its 4-byte size; any
    /// non-zero result throws with the option, level, value and result.
    /// </summary>
    private unsafe void SetSocketOption(Socket socket, int level, int optname, int optval)
    {
      int res = MonoNative.libc.Instance.setsockopt((int)socket.Handle, level, optname, &optval, 4);

      if (res != 0)
        throw new InvalidOperationException(String.Format("Set socket option {0} with level {1} and value {2} returned {3}", optname, level, optval, res));
    }

    public override IEnumerable<Type> GetPluginTypes(Type interfaceOrBaseClass)
    {
      return PluginAttribute.GetPluginTypes(interfaceOrBaseClass);
    }

    public override bool WaitOne(WaitHandle waitHandle, int milliseconds)
    {
      // With exitContext false, the synchronization context is kept during the wait.
      return waitHandle.WaitOne(milliseconds, false);
    }

    public override IEnumerable<object> GetTraceSources()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Uses the first interface that is neither loopback nor of unknown type. Its hardware address
    /// fills the leading bytes and the rest stay zero, e.g. a 6-byte address fills bytes 0 to 5.
    /// With no such interface the result is Guid.Empty.
    /// </summary>
    public override Guid GetMachineGuid()
    {
      foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Unknown)
          continue;

        var addressBytes = networkInterface.GetPhysicalAddress().GetAddressBytes();
        var guidBytes = new byte[16];

        Array.Copy(addressBytes, guidBytes, addressBytes.Length);

        return new Guid(guidBytes);
      }

      return Guid.Empty;
    }

    public override long GetMillisecondCount()
    {
      // Divides the raw timestamp by ticks per millisecond; with a 1,000,000,000 Hz stopwatch that
      // is 1,000,000 ticks, so 5,000,000,000 ticks reads as 5000.
      var elapsedMilliseconds = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000L);

      return elapsedMilliseconds;
    }

    public override Thread CreateThread(string name, CorePriority priority, ParameterizedThreadStart threadStart)
    {
      // CorePriority is cast numerically to ThreadPriority; the thread is created but not started.
      return new Thread(threadStart) { Name = name, Priority = (ThreadPriority)priority };
    }

    public override IVideoFileEncoder CreateVideoFileEncoder()
    {
      return new LibAvCodecEncoder();
    }

    public override ICursorMessageProcessor CreateCursorMessageProcessor()
    {
      return new RawCursorMessageProcessor();
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
      return new AesUnpaddedCbcTransform(true, key, iv);
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
      return new AesUnpaddedCbcTransform(false, key, iv);
    }

    public override void TryFreezeStackForRethrow(Exception ex)
    {
      // Calls the non-public FixRemotingException on the exception by reflection, inside
      // Extensions.Try.
      Extensions.Try(() => typeof(Exception).InvokeMember("FixRemotingException", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, ex, new object[] { }));
    }

    public override ITraceSource CreateTraceSource(string name)
    {
      return new DiagnosticsTraceSource(name);
    }

    /// <summary>
    /// Worked out on first call and cached: a /System/Library directory means macOS, and anything
    /// else counts as Unix.
    /// </summary>
    public override PlatformID GetOperatingSystemFamily()
    {
      if (!platformID.HasValue)
        platformID = Directory.Exists("/System/Library") ? PlatformID.MacOSX : PlatformID.Unix;

      return platformID.Value;
    }

    /// <summary>
    /// Cached after the first call. macOS always gives false; elsewhere the result is true when
    /// /proc/cpuinfo contains ARMv in any letter case, and false if the file cannot be read.
    /// </summary>
    public override bool IsArmInstructionSet()
    {
      if (!isArmInstructionSet.HasValue)
      {
        if (Toolkit.Instance.GetOperatingSystemFamily() == PlatformID.MacOSX)
        {
          isArmInstructionSet = false;
        }
        else
        {
          try
          {
            isArmInstructionSet = File.ReadAllText("/proc/cpuinfo").ContainsAnyIgnoreCase(new[] { "ARMv" });
          }
          catch
          {
            isArmInstructionSet = false;
          }
        }        
      }

      return isArmInstructionSet.Value;
    }

    /// <summary>
    /// True when the first libraryNameLength bytes match and the next byte is a dot, e.g.
    /// "libc.so.6" checked against "libc".
    /// </summary>
    private static unsafe bool IsLibraryNameValid(byte* chars, byte* libraryNameBytes, int libraryNameLength)
    {
      return MonoExtensions.CompareMemory(chars, libraryNameBytes, libraryNameLength) && chars[libraryNameLength] == '.';
    }

    /// <summary>
    /// True when the mask test and the pointer size agree. In a 32-bit process no bit of 0xff80 may
    /// be set, and in a 64-bit process at least one must be, e.g. flags 0x40 passes only in a
    /// 32-bit process.
    /// </summary>
    private static bool AreFlagsValid(int flags)
    {
      return ((flags & 0xff80) == 0) == (IntPtr.Size == 4);
    }

    public override bool SupportsReflectionEmit()
    {
      return true;
    }

    public override object BuildEmitCalliProxy(Type type, INativeLibrary nativeLibrary)
    {
      return new CalliProxyBuilder(nativeLibrary).BuildProxy(type);
    }

    public override object BuildEmitPlatformInvokeProxy(Type type, string libraryNameOrPath)
    {
      return new PinvokeProxyBuilder(libraryNameOrPath).BuildProxy(type);
    }

    /// <summary>
    /// Writes the resource to a file named resourceName in the AppDomain's DataDirectory and loads
    /// the library from that path; the finally block deletes the file whether loading returns or
    /// throws.
    /// </summary>
    public override INativeLibrary LoadNativeLibraryFromResourceStream(string resourceName, Stream resourceStream)
    {
      string dataDirectory = (string)AppDomain.CurrentDomain.GetData("DataDirectory");

      var tempPath = Path.Combine(dataDirectory, resourceName);

      try
      {
        using (var tempFileStream = File.Create(tempPath))
          resourceStream.WriteTo(tempFileStream, 65536L);

        return new MonoDiskNativeLibrary(tempPath);
      }
      finally
      {
        File.Delete(tempPath);
      }
    }

    public override INativeLibrary LoadNativeLibraryFromDisk(string libraryPath)
    {
      return new MonoDiskNativeLibrary(libraryPath);
    }

    private class MonoDiskNativeLibrary : DiskNativeLibrary
    {
      public MonoDiskNativeLibrary(string libraryPath)
        : base(libraryPath)
      { }

      /// <summary>
      /// Paths and symbol names are passed to libdl as ASCII bytes with a terminating zero added,
      /// pinned for the duration of the call.
      /// </summary>
      protected override unsafe IntPtr TryLoadNativeLibrary(string libraryPath)
      {
        fixed (byte* libraryPathBytes = Encoding.ASCII.GetBytes(libraryPath + '\0'))
        {
          return MonoNative.libdl.Instance.dlopen(libraryPathBytes, 1);
        }
      }

      protected override unsafe IntPtr TryGetProcedureAddress(IntPtr libraryHandle, string procedureName)
      {
        fixed (byte* nameBytes = Encoding.ASCII.GetBytes(procedureName + '\0'))
        {
          return MonoNative.libdl.Instance.dlsym(libraryHandle, nameBytes);
        }
      }
    }

    private PlatformID? platformID;
    private bool? isArmInstructionSet;
  }
}
