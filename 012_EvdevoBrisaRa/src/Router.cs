using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Routes each accepted connection from its first received chunk only: handshake parsers find
    /// the intended URI, then the subclass chooses redirect, forward or nothing.
    /// </summary>
    public abstract class Router : SocketServer
    {
        const int PendingByteCountLimit = 100000;

        abstract class HandshakeParser
        {
            public abstract Uri TryGetUriFromHandshakeData(ArraySegment<byte> handshakeData);
        }

        class TlsHandshakeParser : HandshakeParser
        {
            public override Uri TryGetUriFromHandshakeData(ArraySegment<byte> handshakeData)
            {
                BufferSegment handshakeChunk = new BufferSegment(handshakeData);
                string hostName = null;

                byte value;
                // Needs record type 0x16, a handshake record; the two bytes skipped are the record
                // version, and a two-byte record length follows.
                if (handshakeChunk.TryReadAndAdvance(out value) && value == (byte) 0x16 && handshakeChunk.TryAdvance(sizeof(ushort)))
                    TryProcessSizedBlock(
                        handshakeChunk,
                        sizeof(ushort),
                        delegate(BufferSegment handshakeBlock)
                        {
                            byte handshakeType;
                            // Only handshake type 0x01, a ClientHello, is parsed; its body length
                            // is three bytes.
                            if (handshakeBlock.TryReadAndAdvance(out handshakeType) && handshakeType == (byte)0x01)
                                TryProcessSizedBlock(
                                    handshakeBlock,
                                    3,
                                    delegate(BufferSegment clientHelloBlock)
                                    {
                                        // Skips the two-byte client version and the 32-byte
                                        // random, then steps over the session id, cipher suites
                                        // and compression methods to reach the extensions.
                                        if (clientHelloBlock.TryAdvance(sizeof(ushort))
                                            && clientHelloBlock.TryAdvance(32)
                                            && TryProcessSizedBlock(
                                                clientHelloBlock,
                                                sizeof(byte),
                                                delegate(BufferSegment sessionIDBlock)
                                                {
                                                })
                                            && TryProcessSizedBlock(
                                                clientHelloBlock,
                                                sizeof(ushort),
                                                delegate(BufferSegment cipherSuitesBlock)
                                                {
                                                })
                                            && TryProcessSizedBlock(
                                                clientHelloBlock,
                                                sizeof(byte),
                                                delegate(BufferSegment compressionMethodsBlock)
                                                {
                                                })
                                            && TryProcessSizedBlock(
                                                clientHelloBlock,
                                                sizeof(ushort),
                                                delegate(BufferSegment extensionsBlock)
                                                {
                                                    byte extensionTypeHigh;
                                                    byte extensionTypeLow;
                                                    // Each extension is a two-byte type and a two-byte
                                                    // length; a type split across the end of the data
                                                    // ends the loop.
                                                    while (extensionsBlock.TryReadAndAdvance(out extensionTypeHigh) && extensionsBlock.TryReadAndAdvance(out extensionTypeLow))
                                                        TryProcessSizedBlock(
                                                            extensionsBlock,
                                                            sizeof(ushort),
                                                            delegate(BufferSegment extensionBlock)
                                                            {
                                                                // Extension type 0 is server_name; other extensions
                                                                // are stepped over unread.
                                                                if (extensionTypeHigh == (byte) 0 && extensionTypeLow == (byte) 0)
                                                                    TryProcessSizedBlock(
                                                                        extensionBlock,
                                                                        sizeof(ushort),
                                                                        delegate(BufferSegment nameListBlock)
                                                                        {
                                                                            byte nameType;
                                                                            while (nameListBlock.TryReadAndAdvance(out nameType))
                                                                                TryProcessSizedBlock(
                                                                                    nameListBlock,
                                                                                    sizeof(ushort),
                                                                                    delegate(BufferSegment nameBlock)
                                                                                    {
                                                                                        // Name type 0 is a host name. When several appear,
                                                                                        // the last one read wins.
                                                                                        if (nameType == (byte)0)
                                                                                            hostName = Encoding.ASCII.GetString(nameBlock.Buffer, nameBlock.RemainingOffset, nameBlock.RemainingCount);
                                                                                    }
                                                                                );
                                                                        }
                                                                    );
                                                            }
                                                        );
                                                }
                                            )
                                        )
                                        {
                                        }
                                    }
                                );
                        }
                    );

                // The scheme "ssl" with Port -1 lets routing rules tell TLS connections apart by
                // scheme; null when no server name was found or it is no valid URI host.
                return hostName.TrySafeNav(hn => (new UriBuilder("ssl", hostName) { Port = -1 }).Uri);
            }

            /// <summary>
            /// Reads a big-endian length of sizeByteCount bytes, hands exactly that many bytes to
            /// proc, then skips past them. It returns false without consuming the block when the
            /// length or the data runs past the segment, so truncated input yields no host name
            /// instead of an exception.
            /// </summary>
            bool TryProcessSizedBlock(BufferSegment segment, int sizeByteCount, Proc<BufferSegment> proc)
            {
                if (segment.RemainingCount < sizeByteCount)
                    return false;

                int blockByteCount = 0;
                for (int index = 0; index < sizeByteCount; index++)
                    blockByteCount = (blockByteCount << 8) | segment.ReadAndAdvance();

                if (segment.RemainingCount < blockByteCount)
                    return false;

                BufferSegment blockSegment = new BufferSegment(segment.Buffer, segment.RemainingOffset, blockByteCount);

                proc(blockSegment);

                segment.Advance(blockByteCount);

                return true;
            }
        }

        class HttpHandshakeParser : HandshakeParser
        {
            public override Uri TryGetUriFromHandshakeData(ArraySegment<byte> handshakeData)
            {
                MemoryStream memoryStream = new MemoryStream(handshakeData.Array, handshakeData.Offset, handshakeData.Count);

                StreamReader streamReader = new StreamReader(memoryStream, Encoding.ASCII);

                // The chunk may cut off mid-header, so a Host line that was never received means
                // no URI.
                string requestLine = streamReader.ReadLine();

                // Only a GET request line counts. The request target becomes the URI path and query,
                // and any port in the Host header is dropped; a Host that is no valid URI host gives
                // no URI.
                Match requestMatch = Regex.Match(requestLine, "^GET ([^\\s?]+)(\\?[^\\s]*)? HTTP/[0-9]\\.[0-9]$");
                if (requestMatch.Success)
                    while (streamReader.Peek() != -1)
                    {
                        string headerLine = streamReader.ReadLine();
                        if (headerLine == String.Empty)
                            break;

                        Match uriMatch = Regex.Match(headerLine, "^Host: ([^:]+)(:[0-9]+)?$");
                        if (uriMatch.Success)
                            return uriMatch.TrySafeNav(um => (new UriBuilder(
                                Uri.UriSchemeHttp,
                                um.Groups[1].Value,
                                -1,
                                requestMatch.Groups[1].Value,
                                requestMatch.Groups[2].Value)).Uri);
                    }

                return null;
            }
        }

        class RelayHandshakeParser : HandshakeParser
        {
            public override Uri TryGetUriFromHandshakeData(ArraySegment<byte> handshakeData)
            {
                // A chunk that fails to deserialize as a ClientHelloMessage gives null rather than
                // throwing, so the other parsers still get their turn.
                return new MemoryStream(handshakeData.Array, handshakeData.Offset, handshakeData.Count)
                    .SafeNav(s => new BinaryReader(s))
                    .TrySafeNav(r => MessageSerializer.Instance.Deserialize(r, typeof(ClientHelloMessage)))
                    .As<ClientHelloMessage>()
                    .TrySafeNav(m => (new UriBuilder("relay", m.HostName) { Port = -1 }).Uri);
            }
        }

        HandshakeParser[] handshakeParsers;

        /// <summary>
        /// Listens on port 1456 by default; ConfigurationRouter.Startup passes its own end points.
        /// </summary>
        public Router()
            : base(new[] { 1456 })
        {
            // Finds every concrete nested HandshakeParser in Router and its ancestors through
            // reflection, so adding a parser needs no registration. Their order follows reflection
            // order, and only the first URI found is used.
            handshakeParsers = typeof(Router)
                .GetAncestors(t => t.BaseType, true)
                .SelectMany(t => t.GetNestedTypes(BindingFlags.NonPublic))
                .Where(t => !t.IsAbstract && typeof(HandshakeParser).IsAssignableFrom(t))
                .Select(t => (HandshakeParser)Activator.CreateInstance(t))
                .ToArray()
            ;
        }

        protected abstract void GetActionAsync(IPEndPoint localEndPoint, Uri originalUri, Proc<RoutingActionType, Uri> proc);

        void GetActionAsync(IPEndPoint localEndPoint, ArraySegment<byte> handshakeData, Proc<RoutingActionType, Uri> proc)
        {
            // Every parser sees the same bytes. Only the first non-null URI counts.
            Uri originalUri = handshakeParsers
                .Select(hp => hp.TryGetUriFromHandshakeData(handshakeData))
                .Where(u => u != null)
                .FirstOrDefault();

            if (originalUri == null)
            {
                TypeTrace<Router>.TraceWarning("Unable to parse URI from {0} byte handshake after using {1} parsers", handshakeData.Count, handshakeParsers.Length);
                proc(RoutingActionType.None, null);
                return;
            }

            TypeTrace<Router>.TraceMessage("Parsed original URI '{0}' out of {1} byte handshake", originalUri, handshakeData.Count);

            GetActionAsync(localEndPoint, originalUri, proc);
        }

        protected override void ProcessAcceptedSocket(Socket acceptedSocket)
        {
            // Keep-alive time comes from the app settings in seconds and is passed here in
            // milliseconds.
            Singleton<Toolkit>.Instance.SetPlatformSocketOptions(acceptedSocket, true, (int)AppSettingsCache.KeepAliveTimeSeconds * 1000, 2000, 20000);

            SocketAsyncExecutor executor = BorrowExecutor(0);
            // A single receive: everything routing sees is in this one buffer, and later bytes are
            // never parsed.
            executor.TransferByteCount = executor.MaxTransferByteCount;

            InvokeSocketAsyncOrSync(acceptedSocket, SocketAsyncOperation.Receive, executor,
                delegate
                {
                    // A zero-byte receive means the peer closed before sending anything.
                    if (executor.SocketError != SocketError.Success || executor.TransferredByteCount == 0)
                    {
                        ReturnExecutor(executor, 0);

                        acceptedSocket.ShutdownAndDisposeQuietly();

                        return;
                    }

                    ArraySegment<byte> handshakeData = new ArraySegment<byte>(executor.Buffer, executor.Offset, executor.TransferredByteCount);

                    GetActionAsync(acceptedSocket.LocalEndPoint.To<IPEndPoint>(),
                        handshakeData,
                        delegate(RoutingActionType actionType, Uri actionUri)
                        {
                            TypeTrace<Router>.TraceMessage("Performing action {0} '{1}'...", actionType, actionUri, handshakeData.Count);

                            if (actionType == RoutingActionType.IssueHttpRedirect)
                            {
                                // Writes the redirect into the executor's own buffer, over the
                                // handshake bytes, which are no longer needed here.
                                MemoryStream memoryStream = new MemoryStream(executor.Buffer, executor.Offset, executor.MaxTransferByteCount);
                                memoryStream.SetLength(0);

                                StreamWriter streamWriter = new StreamWriter(memoryStream);
                                streamWriter.WriteLine("HTTP/1.1 301 Moved Permanently");
                                streamWriter.WriteLine("Location: {0}", actionUri.AbsoluteUri);
                                streamWriter.WriteLine("Connection: close");
                                streamWriter.WriteLine();
                                streamWriter.Flush();

                                executor.TransferByteCount = (int)memoryStream.Length;

                                InvokeSocketAsyncOrSync(acceptedSocket, SocketAsyncOperation.Send, executor,
                                    delegate
                                    {
                                        ReturnExecutor(executor, 0);

                                        acceptedSocket.ShutdownAndDisposeQuietly();
                                    });
                            }
                            else if (actionType == RoutingActionType.ForwardPayload)
                            {
                                IPAddress echoIPAddress = actionUri.Host.GetIPAddress();
                                IPEndPoint echoEndPoint = new IPEndPoint(echoIPAddress, actionUri.Port);
                                Socket echoSocket = new Socket(echoEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

                                Singleton<Toolkit>.Instance.SetPlatformSocketOptions(echoSocket, true, (int)AppSettingsCache.KeepAliveTimeSeconds * 1000, 2000, 20000);

                                executor.RemoteEndPoint = (EndPoint)echoEndPoint;
                                // The handshake bytes still in the buffer are sent along with the
                                // connect, so the target host sees the connection from its very
                                // first byte.
                                executor.TransferByteCount = executor.TransferredByteCount;

                                InvokeSocketAsyncOrSync(echoSocket, SocketAsyncOperation.Connect, executor,
                                    delegate
                                    {
                                        // SocketError is read before the executor is returned, as
                                        // another connection may borrow it at once.
                                        SocketError socketError = executor.SocketError;
                                        ReturnExecutor(executor, 0);

                                        if (socketError != SocketError.Success)
                                        {
                                            acceptedSocket.ShutdownAndDisposeQuietly();
                                            echoSocket.ShutdownAndDisposeQuietly();
                                            TypeTrace<Router>.TraceWarning("Error connecting to echo end point '{0}'", echoEndPoint);
                                            return;
                                        }

                                        TypeTrace<Router>.TraceMessage("Connected to echo end point '{0}'; starting forwarding...", echoEndPoint);

                                        // One loop per direction makes the forwarding full duplex.
                                        // Either side closing shuts down both sockets.
                                        StartAsyncReceiveLoop(acceptedSocket, echoSocket);
                                        StartAsyncReceiveLoop(echoSocket, acceptedSocket);
                                    });
                            }
                            else
                            {
                                ReturnExecutor(executor, 0);

                                acceptedSocket.ShutdownAndDisposeQuietly();
                            }
                        });
                });
        }

        void StartAsyncReceiveLoop(Socket receiveSocket, Socket sendSocket)
        {
            int pendingByteCount = 0;

            StartAsyncSocketLoop(receiveSocket, SocketAsyncOperation.Receive,
                delegate
                {
                    SocketAsyncExecutor executor = BorrowExecutor(0);
                    executor.TransferByteCount = executor.MaxTransferByteCount;
                    return executor;
                },
                delegate(SocketAsyncExecutor executor)
                {
                    if (executor.SocketError != SocketError.Success || executor.TransferredByteCount == 0)
                    {
                        ReturnExecutor(executor, 0);

                        receiveSocket.ShutdownAndDisposeQuietly();
                        sendSocket.ShutdownAndDisposeQuietly();

                        return false;
                    }

                    // Kept apart, as the executor may be returned and borrowed again before the
                    // send's completion and the count below read it.
                    int transferByteCount = executor.TransferByteCount = executor.TransferredByteCount;

                    InvokeSocketAsyncOrSync(sendSocket, SocketAsyncOperation.Send, executor,
                        delegate
                        {
                            ReturnExecutor(executor, 0);

                            int newPendingByteCount = Interlocked.Add(ref pendingByteCount, -transferByteCount);

                            // Resumes receiving only on the send that brings the pending count
                            // back from above the limit to at or below it. Example with limit
                            // 100000: pending 100500, a 600-byte send lands at 99900, so a new
                            // loop starts; later sends below the limit start none, which keeps at
                            // most one loop per direction.
                            if (newPendingByteCount <= PendingByteCountLimit && newPendingByteCount + transferByteCount > PendingByteCountLimit)
                                StartAsyncReceiveLoop(receiveSocket, sendSocket);
                        });

                    // Counts bytes queued to the peer and stops this receive loop once more than
                    // PendingByteCountLimit are unsent. The completion above restarts it, so a
                    // slow receiver cannot make memory grow without bound.
                    return Interlocked.Add(ref pendingByteCount, transferByteCount) <= PendingByteCountLimit;
                });
        }
    }
}
