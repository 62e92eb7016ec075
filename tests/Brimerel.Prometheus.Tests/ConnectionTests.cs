/*
 * Drives real loopback sockets through Connection, with TestNode as the IO node. Each test adds
 * its connections to node.Connections, activates them, then calls node.Serve to pump the pending
 * wait handles until the expected command or read appears, or ten seconds pass. The TCP test takes
 * a server, a client and the accepted connection through accept, send, acknowledgement and
 * shutdown. The UDP test passes one datagram between two bound connections.
 */
using System.Linq;
using System.Net;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The text message becomes the command the send refers to, so each acknowledgement can be
        /// matched to its SendNetworkData object.
        /// </summary>
        private static SendNetworkData Packet(Connection connection, string text)
        {
            return new SendNetworkData(Encoding.ASCII.GetBytes(text), new TextMessage(connection, text, MessageClass.DebugOnly));
        }

        [Fact]
        public void TcpServerAcceptsAClientAndDataFlows()
        {
            TestNode node = new TestNode();
            TestInterpreter interpreter = new TestInterpreter();
            CommandQueue replies = new CommandQueue(null);

            // A null remote endpoint makes this a server. CreateConnection is set before Activate
            // so the TcpClientAdded raised on accept can point back to it, as checked below.
            Connection server = new Connection(node, replies, interpreter, new IPEndPoint(IPAddress.Loopback, 0), null, false, "Server");
            server.CreateConnection = new CreateConnection(node, "127.0.0.1", 0, null, 0, false, interpreter, replies, "Server");
            Assert.True(server.IsServer);
            node.Connections.Add(server);
            server.Activate();

            // The remote port is read from the server's endpoint after the server was activated.
            Connection client = new Connection(node, replies, interpreter, new IPEndPoint(IPAddress.None, 0),
                new IPEndPoint(IPAddress.Loopback, server.MyEndpoint.Port), false, "Client");
            Assert.False(client.IsServer);
            node.Connections.Add(client);
            client.Activate();

            // Serve returns false if no TcpClientAdded reaches the node within ten seconds,
            // failing the test instead of hanging.
            Assert.True(node.Serve(() => node.Enqueued.OfType<TcpClientAdded>().Any()));
            TcpClientAdded added = node.Enqueued.OfType<TcpClientAdded>().Single();
            Assert.Same(server.CreateConnection, added.CreateRequest);
            // The accepted socket gets its own Connection, marked Initialized before it is
            // activated.
            Connection accepted = new Connection(node, replies, interpreter, added.Socket, "Accepted") { Initialized = true };
            node.Connections.Add(accepted);
            accepted.Activate();

            SendNetworkData hello = Packet(client, "hello");
            client.Enqueue(hello);
            Assert.True(node.Serve(() => interpreter.Read.Any(r => r.Connection == accepted)));
            ReadNetworkData read = interpreter.Read.Single(r => r.Connection == accepted);
            Assert.Equal("hello", Encoding.ASCII.GetString(read.Data));
            Assert.Null(read.ErrorDescription);
            // A null error in the acknowledgement means the send succeeded.
            Assert.True(node.Serve(() => interpreter.Acknowledged.Count == 1));
            Assert.Same(hello, interpreter.Acknowledged[0].Key);
            Assert.Null(interpreter.Acknowledged[0].Value);

            // a zero-length packet shuts the client down; the accepted side sees the peer close
            client.Enqueue(Packet(client, ""));
            // The accepted side reports the peer's close as a DestroyConnection without an error
            // text, and its last read is empty.
            Assert.True(node.Serve(() => node.Enqueued.OfType<DestroyConnection>().Any(d => d.Connection == accepted)));
            Assert.Null(node.Enqueued.OfType<DestroyConnection>().First(d => d.Connection == accepted).ErrorDescription);
            Assert.Empty(interpreter.Read.Last(r => r.Connection == accepted).Data);

            accepted.Dispose();
            client.Dispose();
            server.Dispose();
            Command reply;
            // Disposal queues one LostConnection reply per connection, in disposal order. The
            // accepted connection comes first, the client's reply is skipped by the double
            // dequeue, and the server's comes last.
            Assert.True(replies.TryDequeue(out reply));
            Assert.Same(accepted, Assert.IsType<LostConnection>(reply).Connection);
            Assert.True(replies.TryDequeue(out reply) && replies.TryDequeue(out reply));
            Assert.Same(server, Assert.IsType<LostConnection>(reply).Connection);
            Assert.False(replies.TryDequeue(out reply));
            Assert.True(client.Disposed);
        }

        [Fact]
        public void UdpPairExchangesADatagram()
        {
            TestNode node = new TestNode();
            TestInterpreter interpreter = new TestInterpreter();
            CommandQueue replies = new CommandQueue(null);

            Connection receiver = new Connection(node, replies, interpreter, new IPEndPoint(IPAddress.Loopback, 0),
                new IPEndPoint(IPAddress.Loopback, 9), true, "Receiver");
            Connection sender = new Connection(node, replies, interpreter, new IPEndPoint(IPAddress.Loopback, 0),
                new IPEndPoint(IPAddress.Loopback, receiver.MyEndpoint.Port), true, "Sender");
            node.Connections.Add(receiver);
            node.Connections.Add(sender);
            receiver.Activate();
            sender.Activate();

            sender.Enqueue(Packet(sender, "datagram"));
            Assert.True(node.Serve(() => interpreter.Read.Any(r => r.Connection == receiver)));
            ReadNetworkData read = interpreter.Read.Single(r => r.Connection == receiver);
            Assert.Equal("datagram", Encoding.ASCII.GetString(read.Data));
            // The sender targets the receiver's port, so the partner seen by the receiver is the
            // sender's own bound endpoint.
            Assert.Equal(sender.MyEndpoint, read.Partner);

            sender.Dispose();
            receiver.Dispose();
        }
    }
}
