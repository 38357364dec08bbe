/*
 * Builds a private network out of Linux network namespaces with iproute2, runs the game's servers
 * and two game instances inside it, and tears all of it down again. The constructor makes three
 * namespaces, links the host (A) and the joiner (B) to R with veth pairs, sets addresses and
 * routes, and then starts the processes. Proc runs a program under Mono inside a namespace and
 * queues each output line for Next, which consumes them. Peer builds on Proc a command protocol
 * over stdin: each command is answered by a line starting with "@@ ".
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Tests
{
    /// <summary>
    /// Two game instances on a network of their own: network namespaces A (the host) and B (the
    /// joiner), each joined by a veth pair to namespace R, which runs the relay server and the lobby
    /// directory and forwards between A and B when asked. Everything is removed on Dispose.
    /// </summary>
    sealed class Lan : IDisposable
    {
        /// <summary>
        /// Shared by every Lan in the process; each Lan takes the next value as n, which sits in
        /// the third octet of both subnets.
        /// </summary>
        static int count;
        /// <summary>
        /// Folder of the test assembly; the executables and the SOFTDATA copied for each instance
        /// come from here.
        /// </summary>
        static readonly string bin = Path.GetDirectoryName(new Uri(typeof(Lan).Assembly.CodeBase).LocalPath);
        readonly string tag, folder;
        readonly int n;
        public Proc relay, directory;
        public Peer host, joiner;
        public string HostAddress => $"10.201.{n}.2";

        public Lan(bool forward = true, bool relayed = false, bool withDirectory = false, bool loggedIn = false)
        {
            n = Interlocked.Increment(ref count);
            // The process id keeps namespace, device and folder names apart between test
            // processes; n keeps them apart between Lans in one process.
            tag = "mp" + Process.GetCurrentProcess().Id % 100000 + "n" + n;
            folder = Path.Combine(Path.GetTempPath(), tag);
            try
            {
                foreach (string ns in new[] { "R", "A", "B" }) Ip($"netns add {tag}{ns}");
                // Each veth pair has its lower-case end in R and its upper-case end in the peer's
                // namespace.
                Ip($"link add {tag}a netns {tag}R type veth peer name {tag}A netns {tag}A");
                Ip($"link add {tag}b netns {tag}R type veth peer name {tag}B netns {tag}B");
                Link("R", tag + "a", $"10.201.{n}.1/30");
                Link("R", tag + "b", $"10.202.{n}.1/30");
                // A and B route everything through R, so traffic between them passes only while R
                // forwards.
                Link("A", tag + "A", $"10.201.{n}.2/30", $"10.201.{n}.1");
                Link("B", tag + "B", $"10.202.{n}.2/30", $"10.202.{n}.1");
                // With forward false, A and B reach R's addresses but not each other.
                Run("ip", $"netns exec {tag}R sysctl -qw net.ipv4.ip_forward={(forward ? 1 : 0)}");
                if (relayed) StartRelay();
                if (withDirectory) directory = new Proc(tag + "R", "BroadcastServer.exe", "Lobby directory ready", folder);
                // Each peer's HOSTS.XML points at R's address on its own link.
                host = new Peer(tag + "A", Data("A", $"10.201.{n}.1"), loggedIn);
                joiner = new Peer(tag + "B", Data("B", $"10.202.{n}.1"), loggedIn);
            }
            catch
            {
                // Fields not yet set are null and Dispose skips them, so a half-built network is
                // removed before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Can be called again after the relay is disposed, to start a fresh relay server in R.
        /// </summary>
        public void StartRelay() => relay = new Proc(tag + "R", "DalnoVo.Networking.TCP.exe", "Relay Server ready", folder);

        /// <summary>
        /// The instance's folder, with SOFTDATA and a HOSTS.XML pointing at namespace R
        /// </summary>
        string Data(string name, string server)
        {
            // Copies the game's SOFTDATA for one instance and overwrites its HOSTS.XML so that the
            // API, broadcast and relay entries all name the server address; returns the instance's
            // root folder.
            string softdata = Path.Combine(folder, name, "Data", "SOFTDATA");
            GameHarness.Copy(Path.Combine(bin, "Data", "StreamingAssets", "SOFTDATA"), softdata);
            File.WriteAllText(Path.Combine(softdata, "HOSTS.XML"), $"<HOSTS><API addr=\"{server}\" port=\"1\"/><BROADCAST addr=\"{server}\"/><RELAY addr=\"{server}\" port=\"4102\"/></HOSTS>");
            return Path.Combine(folder, name);
        }

        void Link(string ns, string dev, string address, string gateway = null)
        {
            Ip($"-n {tag}{ns} addr add {address} dev {dev}");
            Ip($"-n {tag}{ns} link set {dev} up");
            Ip($"-n {tag}{ns} link set lo up");
            if (gateway != null) Ip($"-n {tag}{ns} route add default via {gateway}");
        }

        /// <summary>
        /// Runs ip with the given arguments; failures throw through Run.
        /// </summary>
        static void Ip(string args) => Run("ip", args);

        static void Run(string program, string args)
        {
            // Stderr is read to the end before waiting, so a child that fills the pipe cannot
            // stall; a timeout or a nonzero exit throws with that stderr.
            var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardError = true });
            string error = p.StandardError.ReadToEnd();
            if (!p.WaitForExit(10000) || p.ExitCode != 0)
                throw new InvalidOperationException($"'{program} {args}' failed (network namespaces need root and iproute2): {error}");
        }

        public void Dispose()
        {
            // Processes are stopped before their namespaces are deleted. Each failed deletion is
            // ignored so the rest still go, and a folder still in use is left behind.
            foreach (Proc p in new Proc[] { host, joiner, relay, directory }) p?.Dispose();
            foreach (string ns in new[] { "R", "A", "B" })
                try { Ip($"netns del {tag}{ns}"); } catch (InvalidOperationException) { }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// A program of the test's output folder run under Mono in a namespace; its output is kept for
        /// the failure messages.
        /// </summary>
        public class Proc : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Every line is kept for error messages; lines is the queue that Next consumes.
            /// </summary>
            readonly StringBuilder output = new StringBuilder();
            StreamWriter log;
            protected readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public Proc(string ns, string exe, string ready, string folder, string args = "")
            {
                // ip netns exec runs mono inside the namespace; the working directory is the
                // assembly folder.
                var start = new ProcessStartInfo("ip", $"netns exec {ns} mono --debug \"{Path.Combine(bin, exe)}\" {args}")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = bin
                };
                start.EnvironmentVariables["RELAY_LOG_TO_DISK"] = "false";
                // Server logs go into the Lan's temp folder, which is deleted on Dispose.
                start.EnvironmentVariables["DALNOVO_LOG_PATH"] = folder;
                process = Process.Start(start);
                // With MP_LOGS set, each line is also appended to a file named after the namespace
                // and the program; AutoFlush keeps the lines if the process is killed.
                log = Environment.GetEnvironmentVariable("MP_LOGS") is string logs ? new StreamWriter(Path.Combine(logs, ns + Path.GetFileNameWithoutExtension(exe) + ".log"), true) { AutoFlush = true } : null;
                process.OutputDataReceived += (s, e) => Line(e.Data);
                process.ErrorDataReceived += (s, e) => Line(e.Data);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Peers pass no ready text and wait for their first answer instead.
                if (ready != null) Next(l => l.Contains(ready), 30, "start of " + exe);
            }

            void Line(string line)
            {
                // A null line marks the end of a stream.
                if (line == null) return;
                // Stdout and stderr events arrive on separate threads; the lock also stops Dispose
                // from closing the log in the middle of a write.
                lock (output) { output.AppendLine(line); log?.WriteLine(line); }
                lines.Add(line);
            }

            /// <summary>
            /// Takes lines until one matches; lines that don't match are dropped for later calls.
            /// The remaining time shrinks on each wait: with 30 s and a non-matching line at 2 s,
            /// the next wait is up to 28 s.
            /// </summary>
            protected string Next(Func<string, bool> match, int seconds, string what)
            {
                var end = DateTime.Now.AddSeconds(seconds);
                while (lines.TryTake(out string line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                    if (match(line)) return line;
                throw new TimeoutException($"No {what} in {seconds} s; output:\n{Output}");
            }

            /// <summary>
            /// Returns only the last 20000 characters, so failure messages stay bounded.
            /// </summary>
            public string Output { get { lock (output) { string s = output.ToString(); return s.Substring(Math.Max(0, s.Length - 20000)); } } }

            public void Write(string line) => process.StandardInput.WriteLine(line);

            public void Dispose()
            {
                // An already exited process is only awaited; the InvalidOperationException from a
                // process that is gone is ignored.
                try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
                // The log is nulled under the lock, so later lines skip it and a second Dispose
                // does nothing more.
                lock (output) { log?.Dispose(); log = null; }
            }
        }

        /// <summary>
        /// A game instance (Peer.Main) taking commands
        /// </summary>
        public class Peer : Proc
        {
            /// <summary>
            /// The instance folder is passed quoted as the program's argument.
            /// </summary>
            public Peer(string ns, string folder, bool loggedIn) : base(ns, "Multiplayer.Tests.exe", null, folder, "\"" + folder + "\"")
            {
                // The start command, with auth for logged-in peers, may take up to 120 s.
                Do("start" + (loggedIn ? " auth" : ""), 120);
            }

            public string Do(string command, int seconds = 20)
            {
                Write(command);
                // Output before the answer is consumed and dropped; the "@@ " prefix is removed.
                string answer = Next(l => l.StartsWith("@@ "), seconds, "answer to " + command).Substring(3);
                // An answer starting with "err", or "unknown", throws with the process output.
                if (answer.StartsWith("err") || answer == "unknown") throw new InvalidOperationException(command + ": " + answer + "\n" + Output);
                return answer;
            }

            /// <summary>
            /// The state command answers with one JSON object.
            /// </summary>
            public JObject State => JObject.Parse(Do("state"));

            /// <summary>
            /// Polls the state until the condition holds; fails with the state and the output after the time given
            /// </summary>
            public JObject Until(Func<JObject, bool> condition, int seconds, string what)
            {
                var end = DateTime.Now.AddSeconds(seconds);
                JObject state;
                // The condition is checked before any sleep, so a state that already holds returns
                // at once; otherwise it is polled every 100 ms.
                while (!condition(state = State))
                {
                    if (DateTime.Now > end) throw new TimeoutException($"Not {what} after {seconds} s; state: {state}\n{Output}");
                    Thread.Sleep(100);
                }
                return state;
            }

            /// <summary>
            /// The first player whose remote flag matches: true gives the other instance as this
            /// one sees it, false gives this instance's own player. First throws if none match.
            /// </summary>
            public JToken Player(JObject state, bool remote) => state["players"].First(o => (bool)o["remote"] == remote);
        }
    }
}
