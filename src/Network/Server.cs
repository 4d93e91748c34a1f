/*
 * Wraps a Lidgren NetServer on a given port and raises OnConnected, OnDisconnected and
 * OnReceivedMessage from its incoming queue, just as Client does. The constructor only configures
 * the peer, so Start must be called before anything is received or sent. Stop shuts the peer down
 * and sends connected clients a reason. Outgoing values are packed by Network.Helper and delivered
 * reliable and ordered.
 */
using System.Collections.Generic;
using Lidgren.Network;
using System.Threading;

namespace ZALDENEX.Libiray.Network
{
    public class Server
    {
        public NetServer BaseServer { get; private set; }

        public Server(string prjectName, int serverPort, int maxconnections = 9999)
        {
            BaseServer = new NetServer(new NetPeerConfiguration(prjectName)
            {
                MaximumConnections = maxconnections,
                Port = serverPort,
                AutoFlushSendQueue = true,
            });

            BaseServer.RegisterReceivedCallback(OnMessage, new SynchronizationContext());
        }

        /// <summary>
        /// Any failure, such as the port already being in use, is reduced to false, and the
        /// exception is dropped.
        /// </summary>
        public bool Start()
        {
            try
            {
                BaseServer.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Stop()
        {
            BaseServer.Shutdown("Server has stoped!");
        }

        /// <summary>
        /// Uses the same draining loop as Client.OnMessage: each message is handled once and then
        /// recycled, so handlers must read its data before returning.
        /// </summary>
        internal void OnMessage(object sender)
        {
            NetIncomingMessage message;
            while ((message = BaseServer.ReadMessage()) != null)
            {
                switch (message.MessageType)
                {
                    case NetIncomingMessageType.StatusChanged:
                        switch ((NetConnectionStatus) message.ReadByte())
                        {
                            case NetConnectionStatus.Connected:
                                OnConnected?.Invoke(this, message.SenderConnection);
                                break;
                            case NetConnectionStatus.Disconnected:
                                OnDisconnected?.Invoke(this, message.SenderConnection);
                                break;
                        }
                        break;

                    case NetIncomingMessageType.Data:
                        OnReceivedMessage?.Invoke(this, message.SenderConnection, message);
                        break;
                }
                BaseServer.Recycle(message);
            }
        }

        public void SendMessage(List<NetConnection> connections, params object[] packet)
        {
            // Sends one message to every listed connection on sequence channel 8. Ordering
            // therefore holds among these sends but not against SendMessageToAll, which uses the
            // default channel.
            BaseServer.SendMessage(Helper.CreateMessage(BaseServer, packet), connections, NetDeliveryMethod.ReliableOrdered, 8);
        }

        public void SendMessage(NetConnection connection, params object[] packet)
        {
            SendMessage(new List<NetConnection>() {connection}, packet);
        }

        /// <summary>
        /// The parameter is not params, so callers pass an explicit array. The message goes to
        /// every connected client.
        /// </summary>
        public void SendMessageToAll(object[] packet)
        {
            BaseServer.SendToAll(Helper.CreateMessage(BaseServer, packet), NetDeliveryMethod.ReliableOrdered);
        }


        public event Native.Handler_Server_OnConnectionStatus OnConnected;
        public event Native.Handler_Server_OnConnectionStatus OnDisconnected;
        public event Native.Handler_Server_OnReceivedMessage OnReceivedMessage;
    }
}
