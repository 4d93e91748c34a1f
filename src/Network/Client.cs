/*
 * Wraps a Lidgren NetClient and turns its incoming message queue into OnConnected, OnDisconnected
 * and OnReceivedMessage events. The peer starts in the constructor, so Connect can be called right
 * away. SendMessage packs values with Network.Helper in argument order and sends them reliable and
 * ordered.
 */
using Lidgren.Network;
using System.Threading;

namespace ZALDENEX.Libiray.Network
{
    public class Client
    {
        public NetClient BaseClient { get; private set; }

        public Client(string projectName)
        {
            BaseClient = new NetClient(new NetPeerConfiguration(projectName) { AutoFlushSendQueue = true });
            // Lidgren calls OnMessage when messages arrive. Posting through a plain
            // SynchronizationContext queues that call to the thread pool, so events are raised
            // there, not on the creating thread.
            BaseClient.RegisterReceivedCallback(OnMessage, new SynchronizationContext());
            BaseClient.Start();
        }

        /// <summary>
        /// Drains every queued message in each callback. Only changes to Connected or Disconnected,
        /// and Data messages, raise events; all other messages are recycled without notice.
        /// </summary>
        internal void OnMessage(object sender)
        {
            NetIncomingMessage message;
            while ((message = BaseClient.ReadMessage()) != null)
            {
                switch (message.MessageType)
                {
                    case NetIncomingMessageType.StatusChanged:
                        // In a StatusChanged message, the first byte is the new
                        // NetConnectionStatus.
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

                // Recycling returns the message buffer to Lidgren's pool, so a handler must not
                // keep the message after it returns.
                BaseClient.Recycle(message);
            }
        }

        public NetConnection Connect(string host, int port)
        {
            return BaseClient.Connect(host, port);
        }

        public void Disconnect(string resone = "Close connection!")
        {
            BaseClient.Disconnect(resone);
        }

        public void SendMessage(params object[] packet)
        {
            var msg = Helper.CreateMessage(BaseClient, packet);
            
            BaseClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }


        public event Native.Handler_Client_OnConnectionStatus OnConnected;
        public event Native.Handler_Client_OnConnectionStatus OnDisconnected;
        public event Native.Handler_Client_OnReceivedMessage OnReceivedMessage;
    }
}
