// Stand-in for the Lidgren.Network library, not the library itself: only the members that
// ZALDENEX.Libiray calls. Peers talk over TCP on this machine, so every send is reliable and
// ordered. A frame is an Int32 length and the message's bytes; a server's first frame to a
// client is empty and means the connection was approved.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType { StatusChanged, Data }

    public enum NetConnectionStatus : byte { None, Connected, Disconnected }

    public enum NetDeliveryMethod { ReliableOrdered }

    public class NetPeerConfiguration
    {
        /// <summary>
        /// The app identifier is ignored in this stub. Lidgren uses it so that only peers with the
        /// same identifier connect.
        /// </summary>
        public NetPeerConfiguration(string appIdentifier) { }

        public int Port { get; set; }
        public int MaximumConnections { get; set; } = 32;
        /// <summary>
        /// AutoFlushSendQueue has no effect here, and every send goes out at once. In Lidgren,
        /// setting it false holds messages until FlushSendQueue is called.
        /// </summary>
        public bool AutoFlushSendQueue { get; set; } = true;
    }

    public class NetOutgoingMessage
    {
        internal readonly MemoryStream Data = new MemoryStream();
        private readonly BinaryWriter writer;

        internal NetOutgoingMessage() { writer = new BinaryWriter(Data); }

        public void Write(string value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(short value) => writer.Write(value);
        public void Write(long value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(byte[] value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(double value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
    }

    public class NetIncomingMessage
    {
        private readonly BinaryReader reader;

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] data)
        {
            MessageType = type;
            SenderConnection = sender;
            reader = new BinaryReader(new MemoryStream(data));
        }

        public NetIncomingMessageType MessageType { get; }
        public NetConnection SenderConnection { get; }

        public string ReadString() => reader.ReadString();
        public int ReadInt32() => reader.ReadInt32();
        public short ReadInt16() => reader.ReadInt16();
        public long ReadInt64() => reader.ReadInt64();
        public byte ReadByte() => reader.ReadByte();
        public byte[] ReadBytes(int numberOfBytes) => reader.ReadBytes(numberOfBytes);
        public bool ReadBoolean() => reader.ReadBoolean();
        public double ReadDouble() => reader.ReadDouble();
        public float ReadFloat() => reader.ReadSingle();
    }

    public class NetConnection
    {
        private readonly NetPeer peer;
        private readonly TcpClient tcp;

        internal NetConnection(NetPeer peer, TcpClient tcp)
        {
            this.peer = peer;
            this.tcp = tcp;
        }

        internal NetConnectionStatus Status { get; private set; }

        // Connects first when host is given, then reads frames until the socket closes.
        internal void Run(string host = null, int port = 0)
        {
            try
            {
                if (host != null)
                    tcp.Connect(host, port);

                var reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    var data = reader.ReadBytes(reader.ReadInt32());
                    if (Status != NetConnectionStatus.Connected)
                        Approve();
                    else
                        peer.Receive(new NetIncomingMessage(NetIncomingMessageType.Data, this, data));
                }
            }
            catch (System.Exception) { }

            lock (peer.Connections)
                peer.Connections.Remove(this);
            SetStatus(NetConnectionStatus.Disconnected);
        }

        internal void Approve()
        {
            lock (peer.Connections)
                peer.Connections.Add(this);
            SetStatus(NetConnectionStatus.Connected);
        }

        private void SetStatus(NetConnectionStatus status)
        {
            Status = status;
            peer.Receive(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, this, new[] { (byte) status }));
        }

        internal void Send(byte[] data)
        {
            try
            {
                lock (tcp)
                {
                    var writer = new BinaryWriter(tcp.GetStream());
                    writer.Write(data.Length);
                    writer.Write(data);
                }
            }
            catch (System.Exception) { } // a dropped connection is reported by Run
        }

        internal void Close()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Both); } catch (System.Exception) { }
            tcp.Close();
        }
    }

    public class NetPeer
    {
        private readonly ConcurrentQueue<NetIncomingMessage> received = new ConcurrentQueue<NetIncomingMessage>();
        private SendOrPostCallback callback;
        private SynchronizationContext context;
        internal readonly List<NetConnection> Connections = new List<NetConnection>();

        public NetPeer(NetPeerConfiguration config) { Configuration = config; }

        internal NetPeerConfiguration Configuration { get; }

        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage();

        public void RegisterReceivedCallback(SendOrPostCallback callback, SynchronizationContext context)
        {
            this.callback = callback;
            this.context = context;
        }

        /// <summary>
        /// Start does nothing on a plain peer or a client in this stub. In Lidgren it binds the
        /// socket and starts the network thread that sending and receiving need.
        /// </summary>
        public virtual void Start() { }

        public NetIncomingMessage ReadMessage() => received.TryDequeue(out var message) ? message : null;

        /// <summary>
        /// Recycle is empty here, whereas Lidgren returns the message to its pool for reuse.
        /// </summary>
        public void Recycle(NetIncomingMessage message) { }

        internal void Receive(NetIncomingMessage message)
        {
            received.Enqueue(message);
            context?.Post(callback, this);
        }

        internal NetConnection[] ConnectionsNow()
        {
            lock (Connections)
                return Connections.ToArray();
        }
    }

    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration config) : base(config) { }

        public NetConnection ServerConnection { get; private set; }

        public NetConnection Connect(string host, int port)
        {
            var connection = ServerConnection = new NetConnection(this, new TcpClient());
            new Thread(() => connection.Run(host, port)) { IsBackground = true }.Start();
            return connection;
        }

        /// <summary>
        /// The bye message is ignored here. Lidgren sends it to the other side as the disconnect
        /// reason.
        /// </summary>
        public void Disconnect(string byeMessage) => ServerConnection?.Close();

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method) => ServerConnection?.Send(msg.Data.ToArray());
    }

    public class NetServer : NetPeer
    {
        private TcpListener listener;

        public NetServer(NetPeerConfiguration config) : base(config) { }

        public override void Start()
        {
            listener = new TcpListener(IPAddress.Any, Configuration.Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    if (ConnectionsNow().Length >= Configuration.MaximumConnections)
                        tcp.Close();
                    else
                    {
                        var connection = new NetConnection(this, tcp);
                        connection.Send(new byte[0]);
                        connection.Approve();
                        new Thread(() => connection.Run()) { IsBackground = true }.Start();
                    }
                }
            }
            catch (System.Exception) { } // the listener was stopped
        }

        public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            var data = msg.Data.ToArray();
            foreach (var connection in recipients)
                connection.Send(data);
        }

        public void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method) => SendMessage(msg, ConnectionsNow(), method, 0);

        public void Shutdown(string bye)
        {
            listener?.Stop();
            foreach (var connection in ConnectionsNow())
                connection.Close();
        }
    }
}
