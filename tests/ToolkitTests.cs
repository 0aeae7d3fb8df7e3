extern alias Server;
extern alias Client;

using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Server::Evdevo.BrisaRa;

namespace Evdevo.BrisaRa.Tests
{
    public unsafe interface ILibcForCalliTest
    {
        int getpid();
        int getsockopt(int socket, int level, int optname, int* optval, int* optlen);
        int no_such_function_in_libc();
    }

    public class ToolkitTests
    {
        static ILibcForCalliTest LoadLibcWithCalli()
        {
            return (ILibcForCalliTest)Toolkit.Instance.BuildEmitCalliProxy(typeof(ILibcForCalliTest), Toolkit.Instance.LoadNativeLibraryFromDisk("libc.so.6"));
        }

        static unsafe int GetTcpOption(Socket socket, int optname)
        {
            int value = 0, length = 4;
            Assert.Equal(0, LoadLibcWithCalli().getsockopt((int)socket.Handle, Server::MonoNative.libc.IPPROTO_TCP, optname, &value, &length));
            return value;
        }
        [Fact]
        public void InstanceIsMonoToolkitOfItsOwnAssembly()
        {
            // Both programs carry a MonoToolkit; each Toolkit must get its own.
            Assert.IsType<Client::Evdevo.BrisaRa.MonoToolkit>(Client::Evdevo.BrisaRa.Toolkit.Instance);
            Assert.IsType<MonoToolkit>(Toolkit.Instance);
        }

        [Fact]
        public void SocketOptionsReachTheKernelThroughLibc()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    client.Connect((IPEndPoint)listener.LocalEndpoint);

                    Toolkit.Instance.SetPlatformSocketOptions(client, 60000, 10000, 30000);

                    Assert.Equal(60, GetTcpOption(client, Server::MonoNative.libc.TCP_KEEPIDLE));
                    Assert.Equal(10, GetTcpOption(client, Server::MonoNative.libc.TCP_KEEPINTVL));
                    Assert.Equal(30000, GetTcpOption(client, Server::MonoNative.libc.TCP_USER_TIMEOUT));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void CalliProxyCallsLibraryLoadedWithLibdl()
        {
            var proxy = LoadLibcWithCalli();

            Assert.Equal(Process.GetCurrentProcess().Id, proxy.getpid());
            Assert.Throws<EntryPointNotFoundException>(() => proxy.no_such_function_in_libc());
            Assert.Throws<DllNotFoundException>(() => Toolkit.Instance.LoadNativeLibraryFromDisk("/nonexistent/libnothing.so"));
        }

        [Fact]
        public void AesTransformRoundTripsWithoutPadding()
        {
            var key = Toolkit.Instance.GenerateEncryptionBytes(32);
            var iv = Toolkit.Instance.GenerateEncryptionBytes(16);
            var plain = Toolkit.Instance.GenerateEncryptionBytes(48);

            var cipher = new byte[48];
            using (var encryptor = Toolkit.Instance.CreateEncryptor(key, iv))
            {
                // Two calls chain: the second block continues from the first.
                encryptor.TransformBlock(plain, 0, 16, cipher, 0);
                encryptor.TransformBlock(plain, 16, 32, cipher, 16);
            }

            using (var decryptor = Toolkit.Instance.CreateDecryptor(key, iv))
                Assert.Equal(plain, decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
        }

        [Fact]
        public void PluginLookupFindsConcreteImplementations()
        {
            var types = Toolkit.Instance.GetPluginTypes(typeof(ICursorMessageProcessor)).ToList();

            Assert.Contains(typeof(RawCursorMessageProcessor), types);
            Assert.DoesNotContain(typeof(CursorMessage), Toolkit.Instance.GetPluginTypes(typeof(CaptureStreamMessage)));
        }

        [Fact]
        public void CursorProcessorWithoutCursorResourceKeepsPositionAndNoImage()
        {
            var processor = Toolkit.Instance.CreateCursorMessageProcessor();

            Assert.True(processor.ProcessMessage(new StandardCursorPositionMessage { CursorID = 3, Position = new CorePoint(5, 7), StandardCursor = StandardCursor.Arrow }));
            Assert.Equal(new CorePoint(5, 7), processor.Position);
            Assert.Null(processor.Cursor);
        }
    }
}
