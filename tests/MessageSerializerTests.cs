extern alias Server;
using System;
using System.IO;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    public class MessageSerializerTests
    {
        static byte[] Write(object message)
        {
            var stream = new MemoryStream();
            MessageSerializer.Instance.Serialize(new BinaryWriter(stream), message);
            return stream.ToArray();
        }

        static object Read(byte[] bytes, Type expectedType)
        {
            return MessageSerializer.Instance.Deserialize(new BinaryReader(new MemoryStream(bytes)), expectedType);
        }

        [Fact]
        public void HandshakeMessageRoundTrips()
        {
            var message = new SessionInfoMessage
            {
                AnnotationMode = AnnotationMode.AllDraw,
                ScreenCodecID = ScreenCodecID.Grayscale,
                SoundCodecID = 7,
                CurrentConnectionID = Guid.NewGuid(),
                Title = "Support – ünïcode",
                ScreenQualityLevel = ScreenQualityLevel.High,
                MonitorBlanked = true,
                Connections = new[]
                {
                    new SessionConnectionInfo { ConnectionID = Guid.NewGuid(), ProcessType = ProcessType.Host, ParticipantName = "Ann", Attributes = SessionConnectionAttributes.IsControlling | SessionConnectionAttributes.ReceiveSound, Color = 0x336699 },
                    new SessionConnectionInfo { ConnectionID = Guid.NewGuid(), ProcessType = ProcessType.Guest },
                },
            };

            var bytes = Write(message);

            Assert.Equal((byte)'f', bytes[0]);
            Assert.Equal(message, Read(bytes, typeof(HandshakeMessage)));
            Assert.Throws<InvalidDataException>(() => Read(bytes, typeof(ControlMessage)));

            var hello = (ClientHelloMessage2)Read(Write(new ClientHelloMessage2 { HostName = "relay", ClientVersion = new Version(1, 2, 3, 4), Random = new byte[] { 1, 2, 3 } }), typeof(HelloMessage));
            Assert.Equal("relay", hello.HostName);
            Assert.Equal(new Version(1, 2, 3, 4), hello.ClientVersion);
            Assert.Equal(new byte[] { 1, 2, 3 }, hello.Random);
            Assert.Null(hello.ClientMachineCookie);
        }

        [Fact]
        public void ValuePastMaxSizeIsRefusedWrittenAndRead()
        {
            Assert.Throws<InvalidDataException>(() => Write(new CreateSessionMessage4 { Name = new string('x', 1025) }));
            Assert.Throws<InvalidDataException>(() => Write(new ConnectSessionMessage4 { AccessToken = new byte[257] }));
            Write(new ConnectSessionMessage4 { AccessToken = new byte[256] });

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)'6');
            writer.Write(Guid.Empty.ToByteArray());
            writer.Write((int)ProcessType.Guest);
            writer.Write(-1);
            writer.Write(-1);
            writer.Write(257);
            writer.Write(new byte[257]);
            Assert.Throws<InvalidDataException>(() => Read(stream.ToArray(), typeof(ConnectSessionMessage)));
        }
    }
}
