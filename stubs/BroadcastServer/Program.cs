// Stand-in for the maker's lobby directory server ("Broadcast"; not part of this repository).
// Listens on the port given as the first argument, or in BROADCAST_PORT (default 4101), on the
// address in BROADCAST_BIND (default 0.0.0.0, every address).
using System;
using System.Net;

namespace BroadcastServer {
    public static class Program {
        public static void Main(string[] args) {
            string port    = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BROADCAST_PORT") ?? "4101";
            string address = Environment.GetEnvironmentVariable("BROADCAST_BIND") ?? "0.0.0.0";

            new Directory(IPAddress.Parse(address), ushort.Parse(port)).Run();
        }
    }
}
