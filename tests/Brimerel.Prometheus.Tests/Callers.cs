using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Tests
{
    /// <summary>The origin a program of the suite hands in.</summary>
    internal class TestOrigin : IOrigin
    {
        public int RegistryId { get { return 7; } }
        public string RegistryName { get { return "Registry7"; } }
        public string InstrumentName { get { return "Bench"; } }
    }

    /// <summary>
    /// The IO node of a program of the suite: it waits on the handles the connections hand it and calls
    /// PendingCompleted of the connection whose handle completed; it collects what is enqueued.
    /// </summary>
    internal class TestNode : TestOrigin, IIoNode
    {
        private readonly Dictionary<WaitHandle, Socket> m_pending = new Dictionary<WaitHandle, Socket>();

        public readonly List<Connection> Connections = new List<Connection>();
        public readonly List<ServiceCommand> Enqueued = new List<ServiceCommand>();

        public void Enqueue(ServiceCommand command)
        {
            Enqueued.Add(command);
        }

        public void AddPendingConnection(WaitHandle handle, Socket socket)
        {
            m_pending[handle] = socket;
        }

        public void RemovePendingConnection(WaitHandle handle)
        {
            m_pending.Remove(handle);
        }

        /// <summary>Serves the pending handles until the condition holds; false after 10 seconds.</summary>
        public bool Serve(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                WaitHandle[] handles = m_pending.Keys.ToArray();
                int index = handles.Length == 0 ? WaitHandle.WaitTimeout : WaitHandle.WaitAny(handles, 50);
                if (index == WaitHandle.WaitTimeout)
                {
                    Thread.Sleep(handles.Length == 0 ? 10 : 0);
                    continue;
                }
                Socket socket = m_pending[handles[index]];
                Connections.Single(c => c.Socket == socket).PendingCompleted(handles[index]);
            }
            return true;
        }
    }

    /// <summary>The command interpreter of a program of the suite: it collects what the network brings.</summary>
    internal class TestInterpreter : ICommandInterpreter
    {
        public readonly List<ReadNetworkData> Read = new List<ReadNetworkData>();
        public readonly List<KeyValuePair<SendNetworkData, string>> Acknowledged = new List<KeyValuePair<SendNetworkData, string>>();

        public void NetToCmd(ReadNetworkData input)
        {
            Read.Add(input);
        }

        public void NetAcknowledgement(SendNetworkData output, string errorDescription)
        {
            Acknowledged.Add(new KeyValuePair<SendNetworkData, string>(output, errorDescription));
        }
    }
}
