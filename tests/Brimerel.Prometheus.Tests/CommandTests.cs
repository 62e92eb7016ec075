/*
 * Exercises the command layer: ids and timestamps, debug tracing, firing of text messages and
 * network commands with their debug descriptions, conversion between the two message-class flag
 * sets, the notifying command queue and id packing. Each test that subscribes to a static Handler
 * event removes it again in finally. The events are static, so a handler left behind would keep
 * collecting commands fired by later tests and break their counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Captures trace output for comparison. Write is ignored, so only whole lines written
        /// through WriteLine are recorded.
        /// </summary>
        private class Listener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { Lines.Add(message); }
        }

        [Fact]
        public void CommandsGetRisingIdsAndTheTime()
        {
            // Ids come from a rising counter. An id drawn before the message must be lower than
            // the message's id, and one drawn after it must be higher.
            ulong first = Command.GetNewId();
            TextMessage message = new TextMessage(NoOrigin.Singleton, "text", MessageClass.Info);
            Assert.True(message.Id > first);
            Assert.True(Command.GetNewId() > message.Id);
            // Message time is expected in UTC, between 5 seconds before now and 1 second after.
            Assert.InRange(message.Time, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(1));
            long now = Command.GetNow();
            // GetNow counts in ticks. Two calls in a row must differ by 0 to one second's worth of
            // ticks, so the value does not go backwards.
            Assert.InRange(Command.GetNow() - now, 0, TimeSpan.TicksPerSecond);

            Listener listener = new Listener();
            // The listener joins the global Trace listeners only for the two calls and is removed
            // in finally, so later output does not reach it.
            Trace.Listeners.Add(listener);
            try
            {
                DebugMsg.Msg("forced");
                // Only the first line is expected, prefixed with "Debug: ", so passing false
                // suppresses output.
                DebugMsg.Msg("dropped", false);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Equal(new[] { "Debug: forced" }, listener.Lines);
        }

        [Fact]
        public void TextMessageReachesItsSubscribers()
        {
            TextMessage fired = null;
            TextMessageEventHandler handler = (sender, e) => fired = e.Command;
            // The flags combine a visible class with two behaviour bits, and VisibleClass must
            // strip those bits back to Warning.
            TextMessage message = new TextMessage(new TestOrigin(), "line 1\nline 2",
                MessageClass.Warning | MessageClass.ShowMessageBox | MessageClass.DontPublish, new Exception("cause"));
            TextMessage.Handler += handler;
            try
            {
                message.Fire();
            }
            finally
            {
                TextMessage.Handler -= handler;
            }
            Assert.Same(message, fired);
            Assert.Equal(MessageClass.Warning, message.VisibleClass);
            Assert.True(message.ShowMessageBox);
            Assert.True(message.DontPublish);
            Assert.False(message.DontPublishInSameUi);
            Assert.Same(CallerInfo.Current, message.CallerInfo);
            // Expected layout: the id directly followed by "Popup" for the message-box flag, then
            // the class in lower case, the origin's InstrumentName, and the text with its newline
            // turned into a space.
            Assert.Equal("TextMessage[" + message.Id + "Popup, , warning: Bench: line 1 line 2]", message.DebugDescription);

            message.Endpoint = new IPEndPoint(IPAddress.Loopback, 80);
            // With an endpoint set, the endpoint appears in parentheses after the instrument name.
            // For NoOrigin the endpoint stands alone in the name's place.
            Assert.Equal("TextMessage[" + message.Id + "Popup, , warning: Bench (127.0.0.1:80): line 1 line 2]", message.DebugDescription);
            Assert.EndsWith(", info: 127.0.0.1:80: x]",
                new TextMessage(NoOrigin.Singleton, "x", MessageClass.Info) { Endpoint = message.Endpoint }.DebugDescription);

            // The synchronized copy keeps the id and creation time, and refers to the same
            // endpoint and exception objects.
            TextMessage copy = message.Synchronize();
            Assert.True(copy.Synchronized);
            Assert.Equal(message.Id, copy.Id);
            Assert.Equal(message.CreationTime, copy.CreationTime);
            Assert.Same(message.Endpoint, copy.Endpoint);
            Assert.Same(message.Exception, copy.Exception);
        }

        [Fact]
        public void NetworkCommandsReachTheirHandlers()
        {
            TestNode node = new TestNode();
            // A null notify callback is accepted; this queue only serves as the reply target.
            CommandQueue replies = new CommandQueue(null);
            // The later description checks expect this UDP connection to appear as "Udp-Server:0".
            Connection connection = new Connection(node, replies, new TestInterpreter(), new IPEndPoint(IPAddress.Loopback, 0),
                new IPEndPoint(IPAddress.Loopback, 9), true, "Udp");
            List<string> fired = new List<string>();
            CreateConnectionEventHandler create = (s, e) => fired.Add(e.Command.DebugDescription);
            DestroyConnectionEventHandler destroy = (s, e) => fired.Add(e.Command.DebugDescription);
            LostConnectionEventHandler lost = (s, e) => fired.Add(e.Command.DebugDescription);
            SendNetworkDataEventHandler send = (s, e) => fired.Add(e.Command.DebugDescription);
            TcpClientAddedEventHandler added = (s, e) => fired.Add(e.Command.DebugDescription);
            CreateConnection.Handler += create;
            DestroyConnection.Handler += destroy;
            LostConnection.Handler += lost;
            SendNetworkData.Handler += send;
            TcpClientAdded.Handler += added;
            try
            {
                // The fired description shows "TCP", so false here selects TCP rather than UDP.
                CreateConnection request = new CreateConnection(node, "127.0.0.1", 0, "127.0.0.1", 2000, false, null, replies, "Test");
                request.Fire();
                new DestroyConnection(connection, "broken", MessageClass.Error).Fire();
                new LostConnection(connection, null, MessageClass.DebugOnly).Fire();
                ReadNetworkData read = new ReadNetworkData(connection, new byte[] { 1, 2 }, new IPEndPoint(IPAddress.Loopback, 5));
                new SendNetworkData(new byte[3], read).Fire();
                // A real bound and connected UDP socket gives TcpClientAdded live endpoints to
                // describe. Only the prefix and the trailing request description are checked,
                // because the bound port changes from run to run.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    socket.Connect(new IPEndPoint(IPAddress.Loopback, 9));
                    new TcpClientAdded(request, socket).Fire();
                    // The handlers append in firing order, so index 4 is the fifth command fired.
                    Assert.Equal("TcpClientAdded[", fired[4].Substring(0, 15));
                    Assert.EndsWith(" from " + request.DebugDescription + "]", fired[4]);
                }
                Assert.Equal("ReadNetworkData[" + read.Id + ", " + connection.DebugString + ", 2 bytes from 127.0.0.1:5]", read.DebugDescription);
                // A read built from an error text describes itself with ERROR and nothing, in
                // place of the byte count and partner.
                Assert.Equal("ReadNetworkData[", new ReadNetworkData(connection, "failed").DebugDescription.Substring(0, 16));
                Assert.Contains(", ERROR, nothing]", new ReadNetworkData(connection, "failed").DebugDescription);
                // Host strings are quoted in the description, ports are not.
                Assert.Equal("CreateConnection[" + request.Id + ", TCP: \"127.0.0.1\":0->\"127.0.0.1\":2000]", fired[0]);
            }
            finally
            {
                CreateConnection.Handler -= create;
                DestroyConnection.Handler -= destroy;
                LostConnection.Handler -= lost;
                SendNetworkData.Handler -= send;
                TcpClientAdded.Handler -= added;
                // Disposing in finally closes the connection's socket even when an assertion above
                // failed.
                connection.Dispose();
            }
            // Exactly one entry per fired command; a command reaching its handler twice would
            // shift the indices checked here.
            Assert.Equal(5, fired.Count);
            Assert.Matches(@"^DestroyConnection\[\d+, ERROR, Udp-Server:0\]$", fired[1]);
            Assert.Matches(@"^LostConnection\[\d+, Udp-Server:0\]$", fired[2]);
            // The send description nests the description of the read it answers, and uses "byte"
            // where the read uses "bytes".
            Assert.Matches(@"^SendNetworkData\[\d+, Udp-Server:0, 3 byte from ReadNetworkData\[\d+, Udp-Server:0, 2 bytes from 127.0.0.1:5\]\]$", fired[3]);
        }

        [Fact]
        public void MessageClassesConvertBothWays()
        {
            // Extra flag bits carry over, so Warning with a message box maps to the same pair.
            Assert.Equal(MessageClass.Warning | MessageClass.ShowMessageBox,
                MessageClassConverter.Convert(InstrumentMessageClass.Warning | InstrumentMessageClass.ShowMessageBox));
            Assert.Equal(MessageClass.DebugOnly, MessageClassConverter.Convert(InstrumentMessageClass.DebugOnly));
            Assert.Equal(MessageClass.LogOnly, MessageClassConverter.Convert(InstrumentMessageClass.LogOnly));
            // The cast value 17 is expected to convert to Fatal.
            Assert.Equal(MessageClass.Fatal, MessageClassConverter.Convert((InstrumentMessageClass)17));

            Assert.Equal(InstrumentMessageClass.Error | InstrumentMessageClass.ShowMessageBox,
                MessageClassConverter.Convert(MessageClass.Error | MessageClass.ShowMessageBox | MessageClass.DontPublish));
            // DebugOnly loses the message-box bit when converted.
            Assert.Equal(InstrumentMessageClass.DebugOnly, MessageClassConverter.Convert(MessageClass.DebugOnly | MessageClass.ShowMessageBox));
            Assert.Equal(InstrumentMessageClass.Info, MessageClassConverter.Convert(MessageClass.Info));
            Assert.Equal(InstrumentMessageClass.Fatal, MessageClassConverter.Convert((MessageClass)17));
        }

        [Fact]
        public void CommandQueueNotifiesAndHandsOutInOrder()
        {
            int notified = 0;
            // The callback runs once per Enqueue, so two enqueues count 2.
            CommandQueue queue = new CommandQueue(() => ++notified);
            TextMessage first = new TextMessage(NoOrigin.Singleton, "1", MessageClass.Info);
            TextMessage second = new TextMessage(NoOrigin.Singleton, "2", MessageClass.Info);
            queue.Enqueue(first);
            queue.Enqueue(second);
            Assert.Equal(2, notified);

            Command command;
            Assert.True(queue.TryDequeue(out command));
            Assert.Same(first, command);
            Assert.True(queue.TryDequeue(out command));
            Assert.Same(second, command);
            // On an empty queue TryDequeue returns false and sets the out value to null.
            Assert.False(queue.TryDequeue(out command));
            Assert.Null(command);
        }

        [Fact]
        public void IdsMergeAndSplit()
        {
            // Merge packs a server part and a client part into one int, and Client and Server each
            // give their part back unchanged.
            int id = Id.Merge(0x1234, 0xBEEF);
            Assert.Equal(0xBEEF, Id.Client(id));
            Assert.Equal(0x1234, Id.Server(id));
        }
    }
}
