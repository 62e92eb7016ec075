/*
 * Packs a 16-bit client id into the high half of an int and a server id into the low half, and
 * splits them apart again; for example, Merge(5, 3) gives 0x30005, and Server and Client return 5
 * and 3.
 */
namespace Brimerel.Prometheus.IO {
    public class Id {
        private Id() {
        }

        public static int Merge(int serverId, ushort clientId) {
            return serverId | (clientId << 16);
        }

        public static ushort Client(int id) {
            return (ushort)(id >> 16);
        }

        public static int Server(int id) {
            return id & 0xFFFF;
        }
    }
}
