/*
 * Tests the Server and Client wrappers by making real connections on a free local port. Event
 * handlers push strings into BlockingCollections, and Take waits for the next one, so each
 * assertion consumes one event in arrival order. The cases cover message exchange, connect and
 * disconnect on both sides, reconnecting and stopping, reading back every packet field type,
 * handlers left unset, a taken port, and a client with no server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lidgren.Network;
using Xunit;
using ZALDENEX.Libiray.Network;

namespace ZALDENEX.Libiray.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Waits up to ten seconds and fails with a message, rather than letting a lost event hang
        /// the test.
        /// </summary>
        internal static T Take<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out var item, 10000), "nothing arrived in time");
            return item;
        }

        /// <summary>
        /// Port 0 makes the system pick a free port. The listener is stopped at once so the Server
        /// can bind that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// read turns each message into the string recorded in events, and answer then runs to
        /// reply on the same connection.
        /// </summary>
        static Server StartServer(int port, BlockingCollection<string> events, Func<NetIncomingMessage, string> read, Action<Server, NetConnection> answer = null)
        {
            var server = new Server("tests", port);
            server.OnConnected += (s, connection) => events.Add("connected");
            server.OnDisconnected += (s, connection) => events.Add("disconnected");
            server.OnReceivedMessage += (s, connection, message) =>
            {
                events.Add(read(message));
                answer?.Invoke(s, connection);
            };
            Assert.True(server.Start());
            return server;
        }

        static Client Connect(int port, BlockingCollection<string> events)
        {
            var client = new Client("tests");
            client.OnConnected += (c, connection) => events.Add("connected");
            client.OnDisconnected += (c, connection) => events.Add("disconnected");
            client.OnReceivedMessage += (c, connection, message) => events.Add(message.ReadString());
            client.Connect("localhost", port);
            return client;
        }

        [Fact]
        public void ServerAndClientExchangeMessagesAndStatus()
        {
            int port = FreePort();
            var serverEvents = new BlockingCollection<string>();
            var clientEvents = new BlockingCollection<string>();
            // The server replies three ways: to one connection, to a list of connections, and to
            // all.
            var server = StartServer(port, serverEvents, message => message.ReadString(), (s, connection) =>
            {
                s.SendMessage(connection, "one");
                s.SendMessage(new List<NetConnection> { connection }, "two");
                s.SendMessageToAll(new object[] { "three" });
            });

            var client = Connect(port, clientEvents);
            Assert.Equal("connected", Take(serverEvents));
            Assert.Equal("connected", Take(clientEvents));
            client.SendMessage("ping");
            Assert.Equal("ping", Take(serverEvents));
            // The replies are sorted, so the test does not depend on their arrival order.
            // Alphabetically they give "one", "three", "two".
            Assert.Equal(new[] { "one", "three", "two" }, new[] { Take(clientEvents), Take(clientEvents), Take(clientEvents) }.OrderBy(o => o));

            client.Disconnect();
            Assert.Equal("disconnected", Take(serverEvents));
            Assert.Equal("disconnected", Take(clientEvents));

            // A second client joins the same server, and stopping the server must disconnect it.
            Connect(port, clientEvents);
            Assert.Equal("connected", Take(clientEvents));
            server.Stop();
            Assert.Equal("disconnected", Take(clientEvents));
        }

        [Fact]
        public void PacketOfEveryTypeReadsBackInOrder()
        {
            int port = FreePort();
            var serverEvents = new BlockingCollection<string>();
            var clientEvents = new BlockingCollection<string>();
            // Each field is read in the order it was written. The bytes are read with an explicit
            // count of 3.
            var server = StartServer(port, serverEvents, message => string.Join(" ", message.ReadString(), message.ReadInt32(),
                message.ReadInt16(), message.ReadInt64(), message.ReadByte(), BitConverter.ToString(message.ReadBytes(3)),
                message.ReadBoolean(), message.ReadDouble(), message.ReadFloat()));

            var client = Connect(port, clientEvents);
            Assert.Equal("connected", Take(clientEvents));
            // The casts and the L suffix fix each value's type to match the server's reads. Left
            // as plain ints, 2 and 4 would be written as Int32 and knock every later read out of
            // step.
            client.SendMessage("text", -1, (short) 2, 3000000000L, (byte) 4, new byte[] { 5, 6, 7 }, true, 8.5, 9.25f);
            // The server's connected event is taken only now, and the collection still holds it
            // ahead of the message.
            Assert.Equal("connected", Take(serverEvents));
            // BitConverter.ToString gives "05-06-07". 8.5 and 9.25 are exact in binary, so they
            // print unchanged.
            Assert.Equal("text -1 2 3000000000 4 05-06-07 True 8.5 9.25", Take(serverEvents));
            server.Stop();
        }

        [Fact]
        public void EventsWithoutHandlersAreSkipped()
        {
            int port = FreePort();
            var clientEvents = new BlockingCollection<string>();
            var server = new Server("tests", port);
            // Only OnConnected is set, so the client's message and disconnect must pass without
            // handlers. Looping twice shows the server still serves a later client.
            server.OnConnected += (s, connection) => s.SendMessage(connection, "hi");
            Assert.True(server.Start());

            for (int i = 0; i < 2; i++)
            {
                var client = new Client("tests");
                client.OnReceivedMessage += (c, connection, message) => clientEvents.Add(message.ReadString());
                client.Connect("localhost", port);
                Assert.Equal("hi", Take(clientEvents));
                client.SendMessage("unheard");
                client.Disconnect();
            }
            server.Stop();
        }

        [Fact]
        public void TakenPortAndMissingServerFail()
        {
            int port = FreePort();
            var server = StartServer(port, new BlockingCollection<string>(), message => "");
            // A second Server on a port already in use makes Start return false rather than throw.
            Assert.False(new Server("tests", port).Start());
            server.Stop();

            var clientEvents = new BlockingCollection<string>();
            // Nothing listens on this fresh port, so the client reports disconnected without ever
            // connecting.
            Connect(FreePort(), clientEvents);
            Assert.Equal("disconnected", Take(clientEvents));
        }
    }
}
