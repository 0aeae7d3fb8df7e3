using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The services that differ from platform to platform: threads, time, crypto, tracing and
    /// native libraries.
    /// </summary>
    [SingletonType(Platform.Windows, "Evdevo.BrisaRa.WindowsToolkit", "Evdevo.BrisaRa.Windows")]
    [SingletonType(Platform.Mono, "Evdevo.BrisaRa.MonoToolkit", "Evdevo.BrisaRa.Mono")]
    public abstract class Toolkit : Singleton<Toolkit>
    {
        public abstract void SetPlatformSocketOptions(Socket socket, int keepAliveTimeMillis, int keepAliveIntervalMillis, int unacknowledgedDataTimeoutMillis);
        public abstract IEnumerable<Type> GetPluginTypes(Type interfaceOrBaseClass);
        public abstract bool WaitOne(WaitHandle waitHandle, int milliseconds);
        public abstract IEnumerable<object> GetTraceSources();
        public abstract Guid GetMachineGuid();
        public abstract long GetMillisecondCount();
        public abstract Thread CreateThread(string name, CorePriority priority, ParameterizedThreadStart threadStart);
        public abstract IVideoFileEncoder CreateVideoFileEncoder();
        public abstract ICursorMessageProcessor CreateCursorMessageProcessor();
        public abstract ICryptoTransform CreateEncryptor(byte[] key, byte[] iv);
        public abstract ICryptoTransform CreateDecryptor(byte[] key, byte[] iv);
        public abstract void TryFreezeStackForRethrow(Exception ex);
        public abstract ITraceSource CreateTraceSource(string name);
        public abstract PlatformID GetOperatingSystemFamily();
        public abstract bool IsArmInstructionSet();
        public abstract bool SupportsReflectionEmit();
        public abstract object BuildEmitCalliProxy(Type type, INativeLibrary nativeLibrary);
        public abstract object BuildEmitPlatformInvokeProxy(Type type, string libraryNameOrPath);
        public abstract INativeLibrary LoadNativeLibraryFromResourceStream(string resourceName, Stream resourceStream);
        public abstract INativeLibrary LoadNativeLibraryFromDisk(string libraryPath);

        public void TraceHandledException(Exception exception)
        {
            TypeTrace<Toolkit>.TraceException(exception);
        }

        public void TraceMessage(object source, string message)
        {
            TypeTrace<Toolkit>.TraceMessage("{0}: {1}", source, message);
        }

        public byte[] GenerateEncryptionBytes(int count)
        {
            var bytes = new byte[count];

            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);

            return bytes;
        }
    }
}
