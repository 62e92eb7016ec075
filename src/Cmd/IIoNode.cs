/*
 * Declares a node that accepts service commands and tracks pending socket connections by wait
 * handle.
 */
using System.Net.Sockets;
using System.Threading;

using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd
{
    public interface IIoNode : IOrigin
    {
        void Enqueue(ServiceCommand command);

        void RemovePendingConnection(WaitHandle handle);

        void AddPendingConnection(WaitHandle handle, Socket socket);
    }
}
