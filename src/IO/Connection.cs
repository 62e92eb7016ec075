/*
 * Wraps one TCP client, TCP listener or UDP socket and runs all of its asynchronous I/O through
 * wait handles instead of callbacks. Each Begin call's AsyncWaitHandle is registered with the
 * controller (AddPendingConnection). When the controller passes a handle to PendingCompleted, the
 * matching End call runs and the next operation is started. Received bytes go to the command
 * interpreter's NetToCmd as ReadNetworkData. Outgoing SendNetworkData packets wait in a queue and
 * are confirmed through NetAcknowledgement once fully written. Errors enqueue a DestroyConnection
 * on the controller, and Dispose posts LostConnection to the reply queue; Activate must be called
 * once after construction to start any I/O.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.IO {
    public class Connection : IDisposable {
        /// <summary>
        /// The endpoint constructor sets Connecting only for a TCP client. A socket passed in
        /// starts as Connected, and a UDP socket or listener keeps the default Unconnected, which
        /// PendingCompleted passes straight through to ordinary reading and writing. Disconnecting
        /// lasts while the BeginDisconnect for an empty packet is pending, and Unconnected follows
        /// when it ends.
        /// </summary>
        private enum ConnectionState {
            Unconnected,
            Connecting,
            Connected,
            Disconnecting
        }

        /// <summary>
        /// Message used when a read fails, returns a negative count or ends the stream before the
        /// peer has proven itself. Such early failures are not reported to the interpreter, and
        /// GetPortScannerMessageClass decides how visible the report is.
        /// </summary>
        public const string PortScanner = "Port scanner active or a network program is not properly configured.";
        private ConnectionState m_connectionState;
        /// <summary>
        /// Packets waiting behind m_sendPacket, sent strictly in order. On TCP a packet with empty
        /// Data is a request to shut the connection down. The capacity of 101 only presizes the
        /// queue.
        /// </summary>
        private Queue<SendNetworkData> m_sendQueue;
        private IPEndPoint m_myEndpoint;
        private IPEndPoint m_remoteEndpoint;
        private bool m_isUdp;
        private bool m_isServer;
        private Socket m_socket;

        /// <summary>
        /// m_receiveAsync holds the pending connect, accept or receive, and m_sendAsync the pending
        /// send, send-to or disconnect. At most one of each is outstanding at a time. When it did
        /// not complete synchronously, its wait handle is registered with the controller.
        /// </summary>
        private IAsyncResult m_receiveAsync;
        private IAsyncResult m_sendAsync;
        /// <summary>
        /// Allocated in Activate and reused by every receive, so each result is copied into its own
        /// array before the next receive starts.
        /// </summary>
        private byte[] m_readBuffer;
        /// <summary>
        /// Template copied into m_remoteReadEndpoint before every receive. For UDP, EndReceiveFrom
        /// overwrites m_remoteReadEndpoint with the datagram's sender. For TCP it stays the remote
        /// endpoint.
        /// </summary>
        private IPEndPoint m_remoteReadIpEndpoint;
        private EndPoint m_remoteReadEndpoint;
        private SendNetworkData m_sendPacket;
        private ICommandInterpreter m_commandInterpreter;
        private CommandQueue m_replyQueue;
        private CreateConnection m_createConnection;
        /// <summary>
        /// Bytes of m_sendPacket already written by earlier partial TCP sends. While it is nonzero,
        /// the same packet is resumed instead of a new one being dequeued.
        /// </summary>
        private int m_partialWriteOffset;
        private IIoNode m_controller;
        private Queue<ReadNetworkData> m_pendingReads;
        private long m_neededBytes;
        private bool m_initialized;

        // named explicitly for debugging
        private string m_name;
        private string m_fullName;
        private long m_receivedPacketCount;
        /// <summary>
        /// Counts handler calls since the last one that did real work. A call whose handle matches
        /// no completed operation increments it without resetting, and at 100 the connection
        /// destroys itself.
        /// </summary>
        private int m_dirtyCount;

        /// <summary>
        /// Shared by both public constructors. The controller must be stored here because SetName
        /// reads Controller.InstrumentName.
        /// </summary>
        protected Connection( IIoNode controller, CommandQueue replyQueue ) {
            m_sendQueue = new Queue<SendNetworkData>(101);
            m_controller = controller;
            m_replyQueue = replyQueue;
            m_pendingReads = new Queue<ReadNetworkData>();
        }

        /// <summary>
        /// Constructor for TCP client
        /// </summary>
        /// <param name="name">provides a name for debugging of the connection -- available for managed code properties</param>
        public Connection( IIoNode controller, CommandQueue replyQueue, ICommandInterpreter commandInterpreter,
                           Socket socket, string name ) : this(controller, replyQueue) {
            // The socket must already be connected: both endpoints are read from it directly, and
            // the state is set to Connected. Activate therefore starts receiving at once, without
            // BeginConnect.
            m_commandInterpreter = commandInterpreter;
            m_myEndpoint = (IPEndPoint)socket.LocalEndPoint;
            m_remoteEndpoint = (IPEndPoint)socket.RemoteEndPoint;
            m_isUdp = ( socket.ProtocolType == ProtocolType.Udp );
            m_isServer = false;
            m_socket = socket;
            SetName(name);
            m_connectionState = ConnectionState.Connected;
            // Linger enabled with a zero timeout makes Close reset the connection and drop unsent
            // data instead of waiting for it. NoDelay turns off Nagle coalescing so small packets
            // go out immediately.
            LingerOption linger = new LingerOption(true, 0);
            m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, linger);
            m_socket.NoDelay = true;

            if( !m_isUdp ) {
                // IOControl for KeepAliveValues expects three consecutive 32-bit integers, with
                // the two times in milliseconds.
                byte[] sock_keepalive = new byte[12];

                // turn keep-alive on
                Array.Copy(BitConverter.GetBytes(1), 0, sock_keepalive, 0, 4);
                // amount of time without activity
                Array.Copy(BitConverter.GetBytes(5000), 0, sock_keepalive, 4, 4);
                // interval between keep-alive attempts
                Array.Copy(BitConverter.GetBytes(500), 0, sock_keepalive, 8, 4);

                m_socket.IOControl(IOControlCode.KeepAliveValues, sock_keepalive, null);
            }
        }

        /// <summary>
        /// Constructor for general purpose (client, server or UDP)
        /// </summary>
        /// <param name="remoteEndpoint">IPAddress.None for server TCP connection</param>
        /// <param name="name">provides a name for debugging of the connection -- available for managed code properties</param>
        public Connection( IIoNode controller, CommandQueue replyQueue, ICommandInterpreter commandInterpreter,
                           IPEndPoint myEndpoint, IPEndPoint remoteEndpoint, bool isUdp, string name )
            : this(controller, replyQueue) {
            m_commandInterpreter = commandInterpreter;
            // If any step up to and including Listen throws, the finally block closes the
            // half-built socket, and the exception still propagates to the caller.
            bool succeeded = false;
            m_myEndpoint = myEndpoint;
            m_remoteEndpoint = remoteEndpoint;
            m_isUdp = isUdp;
            // TCP becomes a listener unless the local address is the IPAddress.None object itself.
            // UDP is never a listener.
            m_isServer = ( !m_isUdp && ( myEndpoint.Address != IPAddress.None ) );
            SetName(name);
            try {
                m_socket = new Socket(myEndpoint.AddressFamily,
                                          isUdp ? SocketType.Dgram : SocketType.Stream,
                                          isUdp ? ProtocolType.Udp : ProtocolType.Tcp);

                // The caller's endpoint object is modified here. None becomes Any for Bind, and
                // the address and port the socket actually got are written back into it, so a
                // requested port 0 comes back as the assigned port.
                if( myEndpoint.Address == IPAddress.None ) {
                    myEndpoint.Address = IPAddress.Any;
                }
                m_socket.Bind(myEndpoint);
                myEndpoint.Address = ( (IPEndPoint)m_socket.LocalEndPoint ).Address;
                myEndpoint.Port = ( (IPEndPoint)m_socket.LocalEndPoint ).Port;

                if (m_isServer) {
                    // Backlog of 5 queued connections. Accepting begins only when Activate runs.
                    m_socket.Listen(5);
                } else if( !m_isUdp ) {
                    // A TCP client connects asynchronously in Activate. UDP never connects and
                    // sends to m_remoteEndpoint with SendTo.
                    m_connectionState = ConnectionState.Connecting;
                }
                succeeded = true;
            } finally {
                if( !succeeded ) {
                    if( m_socket != null ) {
                        m_socket.Close();
                        m_socket = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag so a later Dispose call returns at once. It passes false so the controller
        /// and reply queue are not touched, and only the socket is closed.
        /// </summary>
        ~Connection() {
            m_disposed = 1;
            Dispose(false, null, MessageClass.DebugOnly);
        }

        /// <summary>
        /// The field is cleared before closing, so code reading Socket afterwards sees null.
        /// Exceptions from Shutdown, Close and the controller are swallowed so every later step
        /// still runs. Wait handles are unregistered and LostConnection (carrying errorDescription
        /// and messageClass) is enqueued only when disposeEvenManagedStuff is true. In the
        /// finalizer path the handles are just dropped.
        /// </summary>
        protected virtual void Dispose(bool disposeEvenManagedStuff, string errorDescription, MessageClass messageClass) {
            Socket socket = m_socket;
            m_socket = null;
            if (null != socket) {
                if (socket.Connected) {
                    try {
                        socket.Shutdown(SocketShutdown.Both);
                    } catch {
                    }
                }
                try {
                    socket.Close();
                } catch {
                }
            }
            m_sendQueue = null;
            m_sendPacket = null;

            if (null != m_receiveAsync) {
                try {
                    if (disposeEvenManagedStuff) {
                        Controller.RemovePendingConnection(m_receiveAsync.AsyncWaitHandle);
                    }
                } catch {
                }
                m_receiveAsync = null;
            }
            if (null != m_sendAsync) {
                try {
                    if (disposeEvenManagedStuff) {
                        Controller.RemovePendingConnection(m_sendAsync.AsyncWaitHandle);
                    }
                } catch {
                }
                m_sendAsync = null;
            }
            if (disposeEvenManagedStuff) {
                try {
                    LostConnection lc = new LostConnection(this, errorDescription, messageClass);
                    ReplyQueue.Enqueue(lc);
                } catch {
                }
            }
        }

        protected void Dispose( bool disposeEvenManagedStuff ) {
            Dispose( disposeEvenManagedStuff, null, MessageClass.DebugOnly );
        }

        /// <summary>
        /// 0 until the first Dispose or finalizer run, then 1.
        /// </summary>
        private int m_disposed;

        /// <summary>
        /// Dispose() can be called multiple times.  The calls after the
        /// first call do nothing.
        /// </summary>
        public void Dispose( string errorDescription, MessageClass messageClass ) {
            // Exchange stores 1 and returns the previous value, so only the one caller that saw 0
            // proceeds, even across threads. LostConnection is therefore posted at most once.
            if( Interlocked.Exchange(ref m_disposed, 1) != 0 ) return;
            Dispose( true, errorDescription, messageClass );
            // Keeps the finalizer from running Dispose(false) again on an already disposed object.
            GC.SuppressFinalize(this);
        }

        public void Dispose() {
            Dispose( null, MessageClass.DebugOnly );
        }

        /// <summary>
        /// Port scanners are not supposed to send data to the instrument, but they
        /// might because of bad networking programs on the network.
        /// </summary>
        static private DateTime m_lastPortScan = DateTime.MinValue;
        /// <summary>
        /// Rate-limits port-scanner reports across all connections through the static timestamp. A
        /// report more than a minute after the last Info report returns Info and restarts the
        /// window. Anything inside the window returns LogOnly. For reports at 0:00, 0:30 and 1:05,
        /// the results are Info, LogOnly, Info, because the 0:30 call does not move the window.
        /// </summary>
        public static MessageClass GetPortScannerMessageClass() {
            // The result of Command.GetNow is used as a tick count.
            DateTime now = new DateTime(Command.GetNow());
            if( m_lastPortScan.AddMinutes(1) > now ) {
                return MessageClass.LogOnly;
            }
            m_lastPortScan = now;
            return MessageClass.Info;
        }

        /// <summary>
        /// the endpoint that we reside and communicate at
        /// </summary>
        public virtual IPEndPoint MyEndpoint {
            get {
                return m_myEndpoint;
            }
            protected set {
                m_myEndpoint = value;
            }
        }

        /// <summary>
        /// the queue at the front within the object that receives network reply
        /// commands
        /// </summary>
        public virtual CommandQueue ReplyQueue {
            get {
                return m_replyQueue;
            }
        }

        /// <summary>
        /// the endpoint that is the peer of our MyEndpoint
        /// </summary>
        public virtual IPEndPoint RemoteEndpoint {
            get {
                return m_remoteEndpoint;
            }
            protected set {
                m_remoteEndpoint = value;
            }
        }

        /// <summary>
        /// the underlying Socket object
        /// </summary>
        public virtual Socket Socket {
            get {
                return m_socket;
            }
            protected set {
                m_socket = value;
            }
        }

        /// <summary>
        /// true if the conncection is UDP doing both sending and receiving
        /// </summary>
        public virtual bool IsUdp {
            get {
                return m_isUdp;
            }
            protected set {
                m_isUdp = value;
            }
        }

        /// <summary>
        /// number of packets received from the other side
        /// </summary>
        public long ReceivedPacketCount {
            get {
                return m_receivedPacketCount;
            }
        }

        /// <summary>
        /// true if the socket is the server side receiving incoming connections
        /// </summary>
        public virtual bool IsServer {
            get {
                return m_isServer;
            }
            protected set {
                m_isServer = value;
            }
        }

        /// <summary>
        /// the part that deals with incoming raw network data
        /// </summary>
        public virtual ICommandInterpreter CommandInterpreter {
            get {
                return m_commandInterpreter;
            }
            protected set {
                m_commandInterpreter = value;
            }
        }

        public virtual CreateConnection CreateConnection {
            get {
                return m_createConnection;
            }
            set {
                m_createConnection = value;
            }
        }

        public IIoNode Controller {
            get {
                return m_controller;
            }
            set {
                m_controller = value;
            }
        }

        public Queue<ReadNetworkData> PendingReads {
            get {
                return m_pendingReads;
            }
        }


        public long NeededBytes {
            get {
                return m_neededBytes;
            }
            set {
                m_neededBytes = value;
            }
        }

        /// <summary>
        /// While false, a failed read or an end of stream is reported with the PortScanner text
        /// instead of being passed to the interpreter.
        /// </summary>
        public bool Initialized {
            get {
                return m_initialized;
            }
            set {
                m_initialized = value;
            }
        }

        /// <summary>
        /// For UDP the read template is None:0, so ReceiveFrom supplies each sender. A TCP client
        /// still in Connecting only starts BeginConnect here, and PendingCompleted finishes the
        /// connect when its handle signals. Every other case calls PendingCompleted(null) to start
        /// the first accept or receive immediately.
        /// </summary>
        public virtual void Activate() {
            m_readBuffer = new byte[ 65536 ];
            if( IsUdp ) {
                m_remoteReadIpEndpoint = new IPEndPoint(IPAddress.None, 0);
            } else {
                m_remoteReadIpEndpoint = m_remoteEndpoint;
                if( m_connectionState == ConnectionState.Connecting ) {
                    // The callback is empty. Completion is noticed only when the controller
                    // reports this wait handle.
                    m_receiveAsync = m_socket.BeginConnect(RemoteEndpoint, new AsyncCallback(AsyncCallback), null);
                    Controller.AddPendingConnection(m_receiveAsync.AsyncWaitHandle, Socket);
                    return;
                }
            }
            PendingCompleted(null);
        }

        /// <summary>
        /// waitHandle is null for the first call from Activate, or else it is the handle of the
        /// accept the controller saw complete. Each accepted socket is passed to the controller in
        /// a TcpClientAdded together with CreateConnection, and a new accept is started right away.
        /// </summary>
        protected virtual void PendingCompletedTcpServer(WaitHandle waitHandle) {
            ++m_dirtyCount;
            if( waitHandle != null ) {
                // A handle that is stale, foreign or not yet completed only raises m_dirtyCount
                // and is ignored.
                if( m_receiveAsync != null && m_receiveAsync.AsyncWaitHandle == waitHandle && m_receiveAsync.IsCompleted ) {
                    Controller.RemovePendingConnection(waitHandle);
                } else {
                    return;
                }
            }
            // Reached only with a null or valid handle. If 99 or more earlier calls returned early
            // on unmatched handles, the listener destroys itself instead of accepting further.
            if( m_dirtyCount >= 100 ) {
                string msg = "Probable loss of functionality in Connection(1). Reboot on demand.";
                Controller.Enqueue(new DestroyConnection(this, msg));
                return;
            }
            m_dirtyCount = 0;
            for(;;) {
                // waitHandle is cleared after use, so a completion is consumed only once per pass
                // through the loop.
                if( m_receiveAsync != null && m_receiveAsync.AsyncWaitHandle == waitHandle ) {
                    waitHandle = null;
                    IAsyncResult iar = m_receiveAsync;
                    m_receiveAsync = null;
                    Socket socket = null;
                    try {
                        // A failed EndAccept destroys the listener itself, not just the one
                        // incoming connection.
                        socket = Socket.EndAccept(iar);
                    } catch( Exception ex ) {
                        Controller.Enqueue(new DestroyConnection(
                            this, "TCPServer " + this + ": error in accept(): " + ex.Message
                        ));
                        return;
                    }
                    Controller.Enqueue(new TcpClientAdded(CreateConnection, socket));
                }
                if( m_receiveAsync == null ) {
                    try {
                        m_receiveAsync = m_socket.BeginAccept(new AsyncCallback(AsyncCallback), null);
                    } catch( Exception ex ) {
                        Controller.Enqueue(new DestroyConnection(
                            this, "TCPServer " + this + ": error starting accept(): " + ex.Message
                        ));
                        return;
                    }
                    // An accept that completed synchronously is not registered. The loop goes
                    // round again to call EndAccept on it at once.
                    if( m_receiveAsync.IsCompleted ) {
                        waitHandle = m_receiveAsync.AsyncWaitHandle;
                        continue;
                    }
                    Controller.AddPendingConnection(m_receiveAsync.AsyncWaitHandle, Socket);    
                }
                break;
            }
        }

        /// <summary>
        /// Called with null to start or resume I/O, or with a handle the controller saw signal. The
        /// pending connect or disconnect is resolved first. Then the receive loop handles a
        /// finished read and starts the next one, and the send loop does the same for writes, so
        /// one call can service both directions.
        /// </summary>
        public virtual void PendingCompleted( WaitHandle waitHandle ) {
            if( IsServer ) {
                PendingCompletedTcpServer( waitHandle );
                return;
            }

            switch( m_connectionState ) {
            case ConnectionState.Connecting:
                // While connecting, a null call does nothing, for example one from Enqueue. Queued
                // packets wait until the connect succeeds.
                if( waitHandle == null ) return;
                waitHandle = null;
                m_connectionState = ConnectionState.Connected;
                // The handle is unregistered before EndConnect, so a failed connect leaves nothing
                // registered with the controller.
                Controller.RemovePendingConnection(m_receiveAsync.AsyncWaitHandle);
                try {
                    Socket.EndConnect(m_receiveAsync);
                    m_receiveAsync = null;
                } catch( Exception ex ) {
                    m_receiveAsync = null;
                    string errorDescription = "cannot connect: " + ex.Message;
                    CommandInterpreter.NetToCmd(
                        new ReadNetworkData( this, errorDescription ));
                    Controller.Enqueue(new DestroyConnection(this, errorDescription));
                    return;
                }
                // Falls into the common path with a null handle, which starts the first receive
                // and sends whatever was queued while connecting.
                break;

            case ConnectionState.Disconnecting:
                // Whether EndDisconnect succeeds or throws, the empty shutdown packet is
                // acknowledged and the connection is destroyed. Any exception still propagates
                // after the finally block.
                if( waitHandle == null ) return;
                waitHandle = null;
                m_connectionState = ConnectionState.Unconnected;
                Controller.RemovePendingConnection(m_sendAsync.AsyncWaitHandle);
                try {
                    Socket.EndDisconnect(m_sendAsync);
                } finally {
                    m_sendAsync = null;
                    CommandInterpreter.NetAcknowledgement( m_sendPacket, null );
                    Controller.Enqueue(new DestroyConnection(this));
                }
                return;
            }

            // An unmatched handle returns while the count is below 100. At 100 even an unmatched
            // call falls through and destroys the connection.
            ++m_dirtyCount;
            if( waitHandle != null ) {
                if( m_receiveAsync != null && m_receiveAsync.AsyncWaitHandle == waitHandle && m_receiveAsync.IsCompleted ) {
                    Controller.RemovePendingConnection(waitHandle);
                } else if( m_sendAsync != null && m_sendAsync.AsyncWaitHandle == waitHandle && m_sendAsync.IsCompleted ) {
                    Controller.RemovePendingConnection(waitHandle);
                } else {
                    if( m_dirtyCount < 100 ) return;
                }
            }
            if( m_dirtyCount >= 100 ) {
                string msg = "Probable loss of functionality in Connection(2). Reboot on demand.";
                CommandInterpreter.NetToCmd( new ReadNetworkData( this, msg ) );
                Controller.Enqueue( new DestroyConnection( this, msg ) );
                return;
            }
            m_dirtyCount = 0;
            for(;;) {
                if( m_receiveAsync != null && m_receiveAsync.AsyncWaitHandle == waitHandle ) {
                    waitHandle = null;
                    IAsyncResult iar = m_receiveAsync;
                    m_receiveAsync = null;
                    int readByteCount = 0;
                    try {
                        // Reset to the template before every End call, so each read starts from
                        // the same endpoint object.
                        m_remoteReadEndpoint = m_remoteReadIpEndpoint;
                        if( IsUdp ) {
                            readByteCount = Socket.EndReceiveFrom( iar, ref m_remoteReadEndpoint ); 
                        } else {
                            readByteCount = Socket.EndReceive( iar ); 
                        }
                    } catch( Exception ex ) {
                        // A failure while at most one packet has arrived, or before Initialized is
                        // set, is treated as a probe. The connection is destroyed quietly with the
                        // PortScanner text. For example, with m_receivedPacketCount equal to 1 the
                        // PortScanner branch is taken, while with 2 and Initialized true the error
                        // goes to the interpreter.
                        if( 1 >= m_receivedPacketCount || !Initialized ) {
                            Controller.Enqueue( new DestroyConnection(
                                this, PortScanner, GetPortScannerMessageClass()
                            ) );
                        } else {
                            string emsg = "reading data: " + ex.Message;
                            CommandInterpreter.NetToCmd(
                                new ReadNetworkData( this, emsg ) );
                            Controller.Enqueue(new DestroyConnection(this, emsg));
                        }
                        return;
                    }
                    if( readByteCount < 0 ) {
                        if( 1 >= m_receivedPacketCount || !Initialized ) {
                            Controller.Enqueue( new DestroyConnection(
                                this, PortScanner, GetPortScannerMessageClass()
                            ) );
                            return;
                        }
                        string emsg = "error reading data";
                        CommandInterpreter.NetToCmd(
                            new ReadNetworkData( this, emsg ) );
                        Controller.Enqueue(new DestroyConnection(this, emsg));
                        return;
                    }
                    // The bytes are copied out because m_readBuffer is reused by the next receive.
                    // The sender endpoint is also copied, because for TCP m_remoteReadEndpoint is
                    // m_remoteEndpoint itself.
                    byte[] data = new byte[ readByteCount ];
                    Array.Copy( m_readBuffer, data, readByteCount );
                    IPEndPoint ep = m_remoteReadEndpoint as IPEndPoint;
                    IPEndPoint readEndpoint = new IPEndPoint( ep.Address, ep.Port );
                    ReadNetworkData newData = new ReadNetworkData( this, data, readEndpoint );
                    // Zero-length reads are counted and delivered too, so the interpreter sees an
                    // end of stream (or an empty UDP datagram) before the connection is destroyed.
                    ++m_receivedPacketCount;
                    CommandInterpreter.NetToCmd( newData );
                    if( data.Length == 0 ) {
                        if( !Initialized ) {
                            Controller.Enqueue( new DestroyConnection(
                                this,
                                PortScanner,
                                GetPortScannerMessageClass()
                            ) );
                        } else {
                            Controller.Enqueue(new DestroyConnection( this ));
                        }
                        return;
                    }
                }
                // Starts the next read whenever none is outstanding, including after a synchronous
                // completion.
                if( m_receiveAsync == null ) {
                    try {
                        if( IsUdp ) {
                            m_remoteReadEndpoint = m_remoteReadIpEndpoint;
                            m_receiveAsync = m_socket.BeginReceiveFrom(m_readBuffer, 0, m_readBuffer.Length, SocketFlags.None,
                                ref m_remoteReadEndpoint, new AsyncCallback(AsyncCallback), null);
                        } else {
                            m_receiveAsync = m_socket.BeginReceive(m_readBuffer, 0, m_readBuffer.Length, SocketFlags.None,
                                new AsyncCallback(AsyncCallback), null);
                        }
                    } catch( Exception ex ) {
                        string emsg = "error starting an asynchroneous read: " + ex.Message;
                        CommandInterpreter.NetToCmd(
                            new ReadNetworkData( this, emsg) );
                        Controller.Enqueue(new DestroyConnection(this, emsg));
                        return;
                    }
                    // A synchronous completion skips registration and loops to process the data
                    // immediately.
                    if( m_receiveAsync.IsCompleted ) {
                        waitHandle = m_receiveAsync.AsyncWaitHandle;
                        continue;
                    }
                    Controller.AddPendingConnection(m_receiveAsync.AsyncWaitHandle, Socket);
                }
                break;
            }

            // waitHandle is still set here only if it matched the send, because the receive loop
            // clears it only when it matched the receive.
            for(;;) {
                if( m_sendAsync != null && m_sendAsync.AsyncWaitHandle == waitHandle ) {
                    waitHandle = null;
                    IAsyncResult iar = m_sendAsync;
                    m_sendAsync = null;
                    int writeByteCount = 0;
                    try {
                        if( IsUdp ) {
                            writeByteCount = Socket.EndSendTo( iar ); 
                        } else {
                            writeByteCount = Socket.EndSend( iar ); 
                        }
                    } catch( Exception ex ) {
                        string emsg = "sending data: " + ex.Message;
                        CommandInterpreter.NetAcknowledgement( m_sendPacket, emsg );
                        Controller.Enqueue(new DestroyConnection(this, emsg));
                        return;
                    }
                    // A send reporting zero bytes is treated as a failure, like an exception.
                    if( writeByteCount <= 0 ) {
                        string emsg = "error sending data";
                        CommandInterpreter.NetAcknowledgement( m_sendPacket, emsg );
                        Controller.Enqueue(new DestroyConnection(this, emsg));
                        return;
                    }
                    // Example: for a 1000-byte TCP packet where the first send writes 600, the
                    // offset is 600, so there is no acknowledgement yet and the next BeginSend
                    // writes the remaining 400 from offset 600. Then the offset reaches 1000,
                    // resets to 0, and the packet is acknowledged. Any shortfall on UDP is an
                    // error.
                    m_partialWriteOffset += writeByteCount;
                    if( m_partialWriteOffset != m_sendPacket.Data.Length ) {
                        if( IsUdp ) {
                            string emsg = "UDP data has been fragmented";
                            CommandInterpreter.NetAcknowledgement( m_sendPacket, emsg );
                            Controller.Enqueue(new DestroyConnection(this, emsg));
                            return;
                        }
                    } else {
                        m_partialWriteOffset = 0;
                        CommandInterpreter.NetAcknowledgement( m_sendPacket, null );
                    }
                }
                // A send starts only when none is pending and either a partial packet remains or
                // the queue holds one.
                if( m_sendAsync == null && (m_partialWriteOffset != 0 || m_sendQueue.Count > 0) ) {
                    if( m_partialWriteOffset == 0 ) {
                        m_sendPacket = m_sendQueue.Dequeue();
                    }
                    try {
                        if( IsUdp ) {
                            m_sendAsync = m_socket.BeginSendTo(m_sendPacket.Data, 0, m_sendPacket.Data.Length, SocketFlags.None,
                                m_remoteEndpoint, new AsyncCallback(AsyncCallback), null);
                        } else {
                            // An empty TCP packet starts an orderly close. Linger is raised to 3
                            // seconds, the pending receive is unregistered and dropped, both
                            // directions are shut down, and BeginDisconnect is tracked in
                            // m_sendAsync. The Disconnecting case acknowledges this packet once
                            // the disconnect ends.
                            if( m_sendPacket.Data.Length == 0 ) {
                                // shutdown
                                LingerOption lo;
                                lo = new LingerOption(true, 3); // 3 seconds maximum, as this is a destruction phase
                                m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
                                if( m_receiveAsync != null ) {
                                    Controller.RemovePendingConnection(m_receiveAsync.AsyncWaitHandle);
                                    m_receiveAsync = null;
                                }

                                m_socket.Shutdown(SocketShutdown.Both);
                                m_connectionState = ConnectionState.Disconnecting;
                                m_sendAsync = m_socket.BeginDisconnect(true, new AsyncCallback(AsyncCallback), null);
                                Controller.AddPendingConnection(m_sendAsync.AsyncWaitHandle, Socket);
                                return;
                            }

                            int len = m_sendPacket.Data.Length - m_partialWriteOffset;
                            m_sendAsync = m_socket.BeginSend(m_sendPacket.Data, m_partialWriteOffset, len, SocketFlags.None,
                                new AsyncCallback(AsyncCallback), null);
                        }
                    } catch( Exception ex ) {
                        string emsg = "error starting an asynchroneous send: " + ex.Message;
                        CommandInterpreter.NetAcknowledgement( m_sendPacket, emsg );
                        Controller.Enqueue(new DestroyConnection(this, emsg));
                        return;
                    }
                    // A synchronous completion loops back to process the result without
                    // registering the handle.
                    if( m_sendAsync.IsCompleted ) {
                        waitHandle = m_sendAsync.AsyncWaitHandle;
                        continue;
                    }
                    Controller.AddPendingConnection(m_sendAsync.AsyncWaitHandle, Socket);
                }
                break;
            }
        }

        /// <summary>
        /// The packet is queued. If no send is pending, PendingCompleted(null) starts it now;
        /// otherwise the send loop picks it up after the current write completes.
        /// </summary>
        public virtual void Enqueue(SendNetworkData sendNetworkData) {
            m_sendQueue.Enqueue(sendNetworkData);
            if( m_sendAsync == null ) {
                PendingCompleted( null );
            }
        }

        /// <summary>
        /// Completion is never handled here. It is detected only through the wait handles the
        /// controller watches, or through IsCompleted right after a Begin call.
        /// </summary>
        private void AsyncCallback( IAsyncResult dummy ) {
        }

        public override string ToString() {
            return ( IsUdp ? "UDP(" : "TCP(" ) + DebugString + ")";
        }

        /// <summary>
        /// Builds the debug name from the endpoints and Controller.InstrumentName, so Controller
        /// must already be set. Example: name "X" on a UDP socket bound to port 5000 gives
        /// "X-Server:5000".
        /// </summary>
        protected virtual void SetName( string name ) {
            m_name = name;
            if( name == null ) {
                m_fullName = MyEndpoint + "->" + RemoteEndpoint;
                return;
            }
            if( m_isUdp ) {
                m_fullName = name + "-Server:" + MyEndpoint.Port;
                return;
            }
            if( m_isServer ) {
                m_fullName = Controller.InstrumentName + " - " + name + "-Server:" + MyEndpoint.Port;
                return;
            }
            m_fullName = name + ":" + MyEndpoint.Port + "->" + Controller.InstrumentName + ":" + RemoteEndpoint.Port;
        }

        public virtual string DebugString {
            get {
                return m_fullName;
            }
        }

        /// <summary>
        /// Becomes true as soon as Dispose or the finalizer has begun.
        /// </summary>
        public bool Disposed {
            get {
                return m_disposed != 0;
            }
        }
    }
}
