/*
 * Relays TCP traffic between two client processes that share a session ID. The relay listens on a
 * configured endpoint and reads one handshake message from each accepted socket. It then checks or
 * creates the session through the session manager service and pairs the connection with the one of
 * the other process type. After pairing, raw bytes from each socket are copied straight to its
 * peer. The networkConnections list is the shared state; the accept, handshake, receive-error and
 * timer paths all lock on the list object itself. A two-second timer closes connections whose
 * session has gone or whose attended guest exited gracefully.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using System.Security.Cryptography;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Owns the listener socket, every live relay connection and the services they need. All of
    /// these are released through Dispose.
    /// </summary>
    public sealed class RelayManager : AppDomainRoot
    {
        public RelayManager()
        {
            // The message processor frames the typed handshake messages. It is used only until a
            // connection is paired; after that the relay copies raw bytes.
            this.messageProcessor = new MessageProcessor();

            // Supplies the random initialization vectors that are sent to paired clients in
            // ConnectionReadyMessage2.
            this.initializationVectorGenerator = RandomNumberGenerator.Create();

            this.networkConnections = new List<RelayNetworkConnection>();

            this.encryptionKeyDecryptor = new RSACryptoServiceProvider();
            // The setting must be present and must hold a Base64 CSP key blob. A missing value or
            // bad Base64 throws here, before any socket or port is opened.
            string asymmetricKey = ConfigurationManager.AppSettings["AsymmetricKey"].AssertNonNull();
            byte[] exponentAndModulusBytes = Convert.FromBase64String(asymmetricKey);
            // The imported key lets OnDeserializeComplete decrypt the session keys that clients
            // send in CreateSessionMessage.
            this.encryptionKeyDecryptor.ImportCspBlob(exponentAndModulusBytes);

            // create listen endpoint
            UriBuilder relayListenUri = ConfigurationManager.AppSettings.GetUri("RelayListenUri").AssertNonNull();
            // The URI host must be a literal IP address, because IPAddress.Parse throws on a host
            // name.
            IPAddress listenAddress = IPAddress.Parse(relayListenUri.Host);
            IPEndPoint listenEndPoint = new IPEndPoint(listenAddress, relayListenUri.Port);

            // forward port on NAT device, open inbound port on Windows Firewall
            UriBuilder webServerAddressableUri = ConfigurationManager.AppSettings.GetUri("WebServerAddressableUri");
            // The port-forward and firewall handles are kept in fields only so that Dispose can
            // release them. Dispose releases them even when it is called from a finalizer.
            this.portMonitor = NetworkConfiguration.TryForwardAndMonitorRouterTcpPort(webServerAddressableUri, relayListenUri, "Evdevo BrisaRa Relay");
            this.windowsFirewallPort = NetworkConfiguration.TryTemporarilyOpenWindowsFirewallPort(relayListenUri.Port, "Evdevo BrisaRa Relay");

            // If any step below throws, Dispose tears down whatever was already set up, including
            // the timer, and the exception is rethrown to the caller.
            try
            {
                // Fires every 2000 ms on a thread-pool thread. The handler,
                // OnSocketPollTimerElapsed, checks connections against the session manager's
                // current sessions.
                this.socketPollTimer = new System.Timers.Timer(2000);
                this.socketPollTimer.Elapsed += OnSocketPollTimerElapsed;
                this.socketPollTimer.Start();

                this.listenerSocket = new Socket(listenEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Sets both the receive and the send buffer to 32 KB, since 1024 * 32 = 32768
                // bytes.
                this.listenerSocket.ReceiveBufferSize = this.listenerSocket.SendBufferSize = 1024 * 32;
                this.listenerSocket.NoDelay = true;
                this.listenerSocket.Bind(listenEndPoint);
                // Int32.MaxValue asks for the largest backlog the platform allows.
                this.listenerSocket.Listen(Int32.MaxValue);
                // Starts the accept chain. Each OnAccept call posts the next accept, so exactly
                // one accept is outstanding at a time.
                this.listenerSocket.BeginAccept(this.OnAccept, null);
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The port monitor and firewall handle are released on both the disposing and the
        /// finalizer paths. The timer, listener and connections are touched only when disposing is
        /// true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this.portMonitor.DisposeQuietly();
            this.windowsFirewallPort.DisposeQuietly();

            if (disposing)
            {
                this.socketPollTimer.DisposeQuietly();

                // Locks on the same object as OnAccept, so the listener cannot be disposed while
                // an accept callback is halfway through.
                lock (this.listenerSocket)
                    this.listenerSocket.DisposeQuietly();

                // Disposes every connection under the list lock, so no handshake or timer pass can
                // be working on the list at the same moment.
                lock (this.networkConnections)
                {
                    foreach (RelayNetworkConnection networkConnection in this.networkConnections)
                        networkConnection.DisposeQuietly();
                    this.networkConnections.Clear();
                }
            }
        }

        private void OnSocketPollTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // TryEnter does not wait. If a handshake or another tick holds the list, this tick is
            // skipped, so slow session-manager calls cannot pile up timer threads.
            if (Monitor.TryEnter(this.networkConnections))
            {
                try
                {
                    if (this.networkConnections.Count != 0)
                    {
                        IList<Session> sessions = null;

                        IList<RelayNetworkConnection> connectionsToClose = null;

                        // One service call fetches all sessions, and each connection is then
                        // matched against that list in memory.
                        using (ISessionManagerChannel sessionManagerChannel = ServerExtensions.SessionManagerChannelFactory.CreateChannel())
                            sessions = sessionManagerChannel.GetSessions();

                        foreach (RelayNetworkConnection networkConnection in this.networkConnections)
                        {
                            // Only connections that completed a handshake have a SessionID.
                            // Connections still handshaking are skipped.
                            if (networkConnection.SessionID != Guid.Empty)
                            {
                                Session session = sessions.FirstOrDefault(s => s.SessionID == networkConnection.SessionID);

                                if (session == null)
                                {
                                    // An unpaired connection whose session is gone is sent
                                    // SessionEndedMessage. It is only scheduled for closing if
                                    // that send fails. A paired connection is closed directly.
                                    if (networkConnection.BoundConnection == null)
                                        this.TrySendMessage(networkConnection, new SessionEndedMessage(), ref connectionsToClose);
                                    else
                                        ServerExtensions.AddSafe(ref connectionsToClose, networkConnection);
                                }
                                else
                                {
                                    // if it's attended
                                    if (networkConnection.ProcessType == ProcessType.Attended)
                                    {
                                        // check for guest exit gracefully event
                                        int guestExitGracefullyEventIndex = session.Events.FindLastIndex(se => se.ProcessType == ProcessType.Attended && se.EventType == SessionEventType.GuestProcessExitedGracefully);

                                        // if the guest is currently exiting gracefully
                                        if (guestExitGracefullyEventIndex != -1)
                                        {
                                            // get index of most recent connect event
                                            int guestConnectEventIndex = session.Events.FindLastIndex(se => se.ProcessType == ProcessType.Attended && se.EventType == SessionEventType.Connected);

                                            // if the connect event preceded the process exiting gracefully event
                                            if (guestConnectEventIndex < guestExitGracefullyEventIndex)
                                                ServerExtensions.AddSafe(ref connectionsToClose, networkConnection);
                                        }
                                    }
                                }
                            }
                        }

                        // Removal happens after the foreach loop, because removing from a List
                        // while enumerating it throws. Example for the attended check above: with
                        // Connected at event index 2 and GuestProcessExitedGracefully at index 5,
                        // 2 < 5, so the connection closes. A later reconnect at index 7 keeps it
                        // open. With no Connected event the index is -1, which also closes it.
                        if (connectionsToClose != null)
                        {
                            foreach (RelayNetworkConnection networkConnection in connectionsToClose)
                            {
                                this.networkConnections.Remove(networkConnection);
                                networkConnection.DisposeQuietly();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a session manager call that cannot be reached, is
                    // traced, and the tick ends. The next tick tries again.
                    Toolkit.Instance.TraceHandledException(ex);
                }
                finally
                {
                    Monitor.Exit(this.networkConnections);
                }
            }
        }

        /// <summary>
        /// Runs on an I/O thread for each accepted client. It holds the listener lock for its whole
        /// body, and Dispose holds the same lock.
        /// </summary>
        private void OnAccept(IAsyncResult result)
        {
            lock (this.listenerSocket)
            {
                // Once disposed, the chain of accepts stops here, and the pending result is not
                // ended.
                if (this.IsDisposed)
                    return;

                RelayNetworkConnection networkConnection = null;

                try
                {
                    // inside the try: the listener may be closed by Dispose before IsDisposed is set
                    this.listenerSocket.BeginAccept(this.OnAccept, null);

                    // EndAccept throws for an accept that failed. The catch below only traces it,
                    // because the next accept has already been posted.
                    Socket clientSocket = this.listenerSocket.EndAccept(result);

                    Toolkit.Instance.SetSocketKeepAliveOptions(clientSocket, 60000, 500);

                    lock (this.networkConnections)
                    {
                        // The connection is added to the list before its first read is started.
                        // The timer and Dispose can therefore reach it even while its handshake is
                        // pending.
                        networkConnection = new RelayNetworkConnection(clientSocket);
                        this.networkConnections.Add(networkConnection);
                    }

                    // The connection is passed as the async state, so OnDeserializeComplete can
                    // recover which socket the message came from.
                    this.messageProcessor.BeginDeserialize(networkConnection, this.OnDeserializeComplete, networkConnection);
                }
                catch (Exception ex)
                {
                    Toolkit.Instance.TraceHandledException(ex);

                    // The connection is non-null only if the failure came after it was created. It
                    // is then taken out of the list and disposed, so it does not linger there.
                    if (networkConnection != null)
                    {
                        lock (this.networkConnections)
                        {
                            this.networkConnections.Remove(networkConnection);
                            networkConnection.DisposeQuietly();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles one handshake or control message per call. The whole body runs under the list
        /// lock, so the duplicate check, the pairing and the list updates are atomic with respect
        /// to other handshakes and the timer. Connections that fail are gathered in
        /// connectionsToClose and closed at the end.
        /// </summary>
        private void OnDeserializeComplete(IAsyncResult result)
        {
            IList<RelayNetworkConnection> connectionsToClose = null;

            RelayNetworkConnection networkConnection = (RelayNetworkConnection)result.AsyncState;

            lock (this.networkConnections)
            {
                try
                {
                    // A deserialization error throws into the catch below, which schedules this
                    // connection for closing.
                    object message = this.messageProcessor.EndDeserialize(result);

                    bool doReceiveAgain = false;

                    // CreateSessionMessage and ConnectSessionMessage are both treated as
                    // InitiateSessionMessage here, and the later code casts to that type to read
                    // SessionID and ProcessType.
                    if (message is InitiateSessionMessage)
                    {
                        bool sessionNotFound = false;

                        Guid existingSessionID = Guid.Empty;

                        CreateSessionMessage createSessionMessage = message as CreateSessionMessage;

                        using (ISessionManagerChannel sessionManagerChannel = ServerExtensions.SessionManagerChannelFactory.CreateChannel())
                        {
                            // if it's a create session message
                            if (createSessionMessage != null)
                            {
                                CreateSessionMessage2 createSessionMessage2 = createSessionMessage as CreateSessionMessage2;

                                // The false argument selects PKCS#1 v1.5 padding rather than OAEP,
                                // so clients must encrypt the session key with that padding.
                                byte[] encryptionKey = this.encryptionKeyDecryptor.Decrypt(createSessionMessage.EncryptedEncryptionKey, false);

                                // Sets the creator's key-length limit from the key it supplied.
                                // For example, a 32-byte key gives 32 * 8 = 256 bits.
                                networkConnection.MaxEncryptionKeyBitLength = encryptionKey.Length * 8;

                                // persist the session and encryption key in the db
                                try { sessionManagerChannel.CreateSession(createSessionMessage.SessionID, encryptionKey, createSessionMessage.Tag, createSessionMessage2 == null ? null : createSessionMessage2.Host); }
                                catch (FaultException<SessionManagerFault> ex)
                                {
                                    // If the session already exists, the handshake answers with
                                    // the existing ID. Any other service fault is rethrown, and
                                    // the outer catch then closes the connection.
                                    if (ex.Detail.Type == SessionManagerFaultType.SessionAlreadyExists)
                                        existingSessionID = ex.Detail.SessionID;
                                    else
                                        throw;
                                }
                            }
                                // otherwise, if it's a connect session message
                            else
                                if (message is ConnectSessionMessage)
                                {
                                    // check to see if the session already exists
                                    ConnectSessionMessage2 connectSessionMessage2 = message as ConnectSessionMessage2;
                                    // A plain ConnectSessionMessage leaves the limit null. That
                                    // later marks the client as one that receives the older
                                    // ConnectionReadyMessage.
                                    networkConnection.MaxEncryptionKeyBitLength = connectSessionMessage2 == null ? null : (int?)connectSessionMessage2.MaxEncryptionKeyBitLength;
                                    // Only a connect request checks for the session's existence; a
                                    // create request has just made the session.
                                    sessionNotFound = !sessionManagerChannel.DoesSessionExist(((ConnectSessionMessage)message).SessionID);
                                }
                        }

                        // Each rejection reply re-arms deserialization only if it was sent. The
                        // client may then retry with another handshake message on the same socket.
                        if (sessionNotFound)
                        {
                            doReceiveAgain = this.TrySendMessage(networkConnection, new SessionNotFoundMessage(), ref connectionsToClose);
                        }
                        else if (existingSessionID != Guid.Empty)
                        {
                            doReceiveAgain = this.TrySendMessage(networkConnection, new SessionAlreadyCreatedMessage { SessionID = existingSessionID }, ref connectionsToClose);
                        }
                        else
                        {
                            // determine if a matching session has already connected
                            if (this.networkConnections.Any(n => n.SessionID == ((InitiateSessionMessage)message).SessionID && n.ProcessType == ((InitiateSessionMessage)message).ProcessType))
                            {
                                // Allows one connection per session ID and process type. A second
                                // one with the same pair is refused.
                                doReceiveAgain = this.TrySendMessage(networkConnection, new SessionAlreadyConnectedMessage(), ref connectionsToClose);
                            }
                            else
                            {
                                // determine if the session is licensed
                                SessionManagerFaultType sessionManagerFaultType = this.TryAddSessionEvent(((InitiateSessionMessage)message).SessionID, ((InitiateSessionMessage)message).ProcessType, SessionEventType.Connected, networkConnection.RemoteEndPointAddressString);
                                // TryAddSessionEvent returns Unknown on success. Any fault type,
                                // including Exception for a failed call, is answered as not
                                // licensed.
                                if (sessionManagerFaultType != SessionManagerFaultType.Unknown)
                                {
                                    doReceiveAgain = this.TrySendMessage(networkConnection, new SessionNotLicensedMessage(), ref connectionsToClose);
                                }
                                else
                                {
                                    // Setting these makes the connection visible to pairing and to
                                    // the timer. doReceiveAgain stays false, because from here on
                                    // the socket is read as raw bytes by ReceiveAsync.
                                    networkConnection.SessionID = ((InitiateSessionMessage)message).SessionID;
                                    networkConnection.ProcessType = ((InitiateSessionMessage)message).ProcessType;

                                    // start receiving asynchronously
                                    this.ReceiveAsync(networkConnection);

                                    // find connection to be paired with
                                    RelayNetworkConnection boundNetworkConnection = this.networkConnections.Find(n => n.SessionID == networkConnection.SessionID && n.ProcessType != networkConnection.ProcessType);

                                    // if the pair is null
                                    if (boundNetworkConnection == null)
                                    {
                                        // The first side of a session just waits. Its reply value
                                        // is ignored, and a failed send only adds it to the close
                                        // list.
                                        this.TrySendMessage(networkConnection, new ConnectionWaitingMessage(), ref connectionsToClose);
                                    }
                                    // otherwise
                                    else
                                    {
                                        // The legacy message goes to peers without a key-length
                                        // limit. The same ConnectionReadyMessage2 instance goes to
                                        // both capable peers, so both see the same key length and
                                        // IV.
                                        ConnectionReadyMessage connectionReadyMessage = new ConnectionReadyMessage();

                                        ConnectionReadyMessage2 connectionReadyMessage2 = new ConnectionReadyMessage2();
                                        // The key length defaults to 128 bits when either peer
                                        // lacks a limit.
                                        connectionReadyMessage2.EncryptionKeyBitLength = 128;
                                        // A fresh 16-byte buffer. It is filled with random bytes
                                        // only when both peers report a key-length limit.
                                        connectionReadyMessage2.InitializationVector = new ArraySegment<byte>(new byte[16]);

                                        if (networkConnection.MaxEncryptionKeyBitLength != null && boundNetworkConnection.MaxEncryptionKeyBitLength != null)
                                        {
                                            // The negotiated length is the smaller limit. For
                                            // example, 256 and 128 give 128.
                                            connectionReadyMessage2.EncryptionKeyBitLength = Math.Min(networkConnection.MaxEncryptionKeyBitLength.Value, boundNetworkConnection.MaxEncryptionKeyBitLength.Value);
                                            // GetBytes fills the segment's backing array in place,
                                            // so both peers receive the same 16 bytes.
                                            this.initializationVectorGenerator.GetBytes(connectionReadyMessage2.InitializationVector.Array);
                                        }

                                        // Binding both sides before the ready messages are sent
                                        // means ProcessReceiveAsync can forward bytes as soon as
                                        // either client starts sending.
                                        networkConnection.BoundConnection = boundNetworkConnection;
                                        boundNetworkConnection.BoundConnection = networkConnection;

                                        // The waiting peer is notified first. Because ||
                                        // short-circuits, a failure on the first send skips the
                                        // second send.
                                        if (!this.TrySendMessage(boundNetworkConnection, boundNetworkConnection.MaxEncryptionKeyBitLength == null ? (object)connectionReadyMessage : (object)connectionReadyMessage2, ref connectionsToClose)
                                            || !this.TrySendMessage(networkConnection, networkConnection.MaxEncryptionKeyBitLength == null ? (object)connectionReadyMessage : (object)connectionReadyMessage2, ref connectionsToClose))
                                        {
                                            // AddUniqueSafe avoids a second entry when
                                            // TrySendMessage has already added the connection
                                            // whose send failed.
                                            ServerExtensions.AddUniqueSafe(ref connectionsToClose, networkConnection);
                                            ServerExtensions.AddUniqueSafe(ref connectionsToClose, boundNetworkConnection);
                                        }
                                    }
                                }
                            }
                        }
                    }
                        // otherwise, if it's an end session message from the guest
                    else
                        if (message is EndSessionMessage)
                        {
                            // The Disconnected event is recorded and the peer of the other process
                            // type is told the session ended. Only the sender is closed here.
                            EndSessionMessage endSessionMessage = (EndSessionMessage)message;

                            this.TryAddSessionEvent(endSessionMessage.SessionID, endSessionMessage.ProcessType, SessionEventType.Disconnected, null);

                            RelayNetworkConnection boundNetworkConnection = this.networkConnections.Find(n => n.SessionID == endSessionMessage.SessionID && n.ProcessType != endSessionMessage.ProcessType);

                            // If no peer exists, boundNetworkConnection is null and TrySendMessage
                            // returns without sending.
                            this.TrySendMessage(boundNetworkConnection, new SessionEndedMessage(), ref connectionsToClose);

                            ServerExtensions.AddUniqueSafe(ref connectionsToClose, networkConnection);
                        }
                            // otherwise, if it's an instance test message
                        else
                            if (message is InstanceTestMessage)
                            {
                                // The client's test data is echoed back, along with whether its
                                // instance code matches this server's instance hash.
                                InstanceTestResultMessage instanceTestResultMessage = new InstanceTestResultMessage { TestData = ((InstanceTestMessage)message).TestData, IsCorrectInstance = ((InstanceTestMessage)message).InstanceCode == ServerExtensions.GetInstanceHashCode() };
                                doReceiveAgain = this.TrySendMessage(networkConnection, instanceTestResultMessage, ref connectionsToClose);
                            }
                            // otherwise
                            else
                            {
                                // Any other message type ends the connection.
                                ServerExtensions.AddUniqueSafe(ref connectionsToClose, networkConnection);
                            }

                    if (doReceiveAgain)
                        this.messageProcessor.BeginDeserialize(networkConnection, this.OnDeserializeComplete, networkConnection);
                }
                catch (Exception ex)
                {
                    Toolkit.Instance.TraceHandledException(ex);

                    ServerExtensions.AddUniqueSafe(ref connectionsToClose, networkConnection);
                }

                if (connectionsToClose != null)
                {
                    foreach (RelayNetworkConnection networkConnectionToClose in connectionsToClose)
                    {
                        // An Error event is recorded only for connections that had completed a
                        // handshake, since others have no session to attach it to.
                        if (networkConnectionToClose.SessionID != Guid.Empty)
                            this.TryAddSessionEvent(networkConnectionToClose.SessionID, networkConnectionToClose.ProcessType, SessionEventType.Error, networkConnectionToClose.RemoteEndPointAddressString);

                        this.networkConnections.Remove(networkConnectionToClose);
                        networkConnectionToClose.DisposeQuietly();
                    }
                }
            }
        }

        /// <summary>
        /// A single SocketAsyncEventArgs with a 1440-byte buffer is reused for every read on this
        /// connection. Any exception from the first ReceiveAsync reaches the caller's catch, which
        /// closes the connection.
        /// </summary>
        private void ReceiveAsync(RelayNetworkConnection networkConnection)
        {
            SocketAsyncEventArgs socketAsyncEventArgs = new SocketAsyncEventArgs();
            socketAsyncEventArgs.UserToken = networkConnection;
            socketAsyncEventArgs.Completed += this.OnReceiveAsyncCompleted;
            socketAsyncEventArgs.SetBuffer(new byte[1440], 0, 1440);

            try
            {
                // A false result means the receive completed synchronously and Completed will not
                // fire, so the data is processed inline.
                if (!networkConnection.Socket.ReceiveAsync(socketAsyncEventArgs))
                    ProcessReceiveAsync(networkConnection, socketAsyncEventArgs);
            }
            catch
            {
                socketAsyncEventArgs.DisposeQuietly();
                throw;
            }
        }

        /// <summary>
        /// Runs when a receive completes asynchronously. Any failure, including a normal close by
        /// the remote side, tears down both this connection and its peer.
        /// </summary>
        private void OnReceiveAsyncCompleted(object sender, SocketAsyncEventArgs e)
        {
            RelayNetworkConnection networkConnection = (RelayNetworkConnection)e.UserToken;

            try { ProcessReceiveAsync(networkConnection, e); }
            catch (Exception ex)
            {
                e.DisposeQuietly();

                Toolkit.Instance.TraceHandledException(ex);

                lock (this.networkConnections)
                {
                    // The IsDisposed check skips a peer that was already closed, for example by
                    // its own receive handler failing first, so no second Error event is logged
                    // for it.
                    foreach (RelayNetworkConnection networkConnectionToClose in new RelayNetworkConnection[] { networkConnection, networkConnection.BoundConnection })
                    {
                        if (networkConnectionToClose != null && !networkConnectionToClose.IsDisposed)
                        {
                            this.TryAddSessionEvent(networkConnectionToClose.SessionID, networkConnectionToClose.ProcessType, SessionEventType.Error, networkConnectionToClose.RemoteEndPointAddressString);

                            this.networkConnections.Remove(networkConnectionToClose);
                            networkConnectionToClose.DisposeQuietly();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each chunk received is forwarded to the peer with a blocking SendFully, and the next
        /// receive is posted only after that. The loop continues while receives keep completing
        /// synchronously; an asynchronous completion comes back through OnReceiveAsyncCompleted.
        /// </summary>
        private void ProcessReceiveAsync(RelayNetworkConnection networkConnection, SocketAsyncEventArgs socketAsyncEventArgs)
        {
            do
            {
                // Zero bytes means the remote side shut down, and it is turned into an exception
                // so the caller closes the pair.
                if (socketAsyncEventArgs.BytesTransferred == 0)
                    throw new SocketException((int)SocketError.NotConnected);

                if (socketAsyncEventArgs.SocketError != SocketError.Success)
                    throw new SocketException((int)socketAsyncEventArgs.SocketError);

                // Data that arrives before pairing is not allowed, and it closes the connection.
                if (networkConnection.BoundConnection == null)
                    throw new SocketException((int)SocketError.ProtocolNotSupported);

                networkConnection.BoundConnection.Socket.SendFully(socketAsyncEventArgs.Buffer, socketAsyncEventArgs.Offset, socketAsyncEventArgs.BytesTransferred);
            } while (!networkConnection.Socket.ReceiveAsync(socketAsyncEventArgs));
        }

        /// <summary>
        /// Unknown serves as the success value. A service fault returns its own fault type, and any
        /// other failure is traced and returns Exception. The channel is disposed in every case.
        /// </summary>
        private SessionManagerFaultType TryAddSessionEvent(Guid sessionID, ProcessType processType, SessionEventType sessionEventType, string data)
        {
            ISessionManagerChannel sessionManagerChannel = ServerExtensions.SessionManagerChannelFactory.CreateChannel();

            try
            {
                sessionManagerChannel.AddSessionEvent(sessionID, processType, sessionEventType, data);
                return SessionManagerFaultType.Unknown;
            }
            catch (FaultException<SessionManagerFault> ex) { return ex.Detail.Type; }
            catch (Exception ex)
            {
                Toolkit.Instance.TraceHandledException(ex); return SessionManagerFaultType.Exception;
            }
            finally
            {
                sessionManagerChannel.DisposeQuietly();
            }
        }

        /// <summary>
        /// Returns true only if the message was serialized to the socket. A null connection, or one
        /// already scheduled for closing, gets nothing and returns false. A failed send adds the
        /// connection to connectionsToClose, which each caller starts as null and passes by ref.
        /// </summary>
        private bool TrySendMessage(RelayNetworkConnection networkConnection, object message, ref IList<RelayNetworkConnection> connectionsToClose)
        {
            if (networkConnection == null)
                return false;

            if (connectionsToClose != null && connectionsToClose.Contains(networkConnection))
                return false;

            try
            {
                this.messageProcessor.Serialize(networkConnection, message);
                return true;
            }
            catch (Exception ex)
            {
                Toolkit.Instance.TraceHandledException(ex);
                ServerExtensions.AddUniqueSafe(ref connectionsToClose, networkConnection);
                return false;
            }
        }

        /// <summary>
        /// The state added to a network connection for relaying. The list lock guards all of these
        /// fields.
        /// </summary>
        private class RelayNetworkConnection : NetworkConnection
        {
            public RelayNetworkConnection(Socket socket)
                    : base(socket)
            { }

            /// <summary>
            /// Guid.Empty until a handshake succeeds.
            /// </summary>
            public Guid SessionID { get; set; }
            public ProcessType ProcessType { get; set; }
            /// <summary>
            /// Set on both connections at once when they pair, and never set before that.
            /// </summary>
            public RelayNetworkConnection BoundConnection { get; set; }
            /// <summary>
            /// Null means the client did not report a limit and gets the legacy ready message.
            /// </summary>
            public int? MaxEncryptionKeyBitLength { get; set; }
        }

        private Socket listenerSocket;
        /// <summary>
        /// Every connection from accept until close. Locking on this object also guards the
        /// connection state and the pairing.
        /// </summary>
        private List<RelayNetworkConnection> networkConnections;
        private MessageProcessor messageProcessor;
        private RandomNumberGenerator initializationVectorGenerator;
        /// <summary>
        /// Holds the relay's key imported from configuration.
        /// </summary>
        private RSACryptoServiceProvider encryptionKeyDecryptor;
        private System.Timers.Timer socketPollTimer;
        private IDisposable portMonitor;
        private IDisposable windowsFirewallPort;
    }
}
