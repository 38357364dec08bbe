// Stand-in for the game's content server (the maker's HTTP API that ContentServerHTTPClient calls;
// it is not part of this repository). Starts the server on the port given as the first argument,
// or in CONTENT_SERVER_PORT (default 4080), on the address in CONTENT_SERVER_HOST (default
// 127.0.0.1; "+" for every address), with the private key in CONTENT_SERVER_KEY (default
// PRIVATE_KEY.XML beside the program).
using System;
using System.IO;

namespace ContentServer {
    public static class Program {
        public static void Main(string[] args) {
            string port    = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("CONTENT_SERVER_PORT") ?? "4080";
            string host    = Environment.GetEnvironmentVariable("CONTENT_SERVER_HOST") ?? "127.0.0.1";
            string keyPath = Environment.GetEnvironmentVariable("CONTENT_SERVER_KEY")
                             ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIVATE_KEY.XML");

            new Server(host, ushort.Parse(port), File.ReadAllText(keyPath)).Run();
        }
    }
}
