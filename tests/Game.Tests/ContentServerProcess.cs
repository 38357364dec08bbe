using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The content server stand-in (stubs/ContentServer) as a process under Mono on a free loopback
/// port, and the HOSTS.XML that points a game's data folder at it.
/// </summary>
public sealed class ContentServerProcess : IDisposable
{
	public readonly int Port;
	readonly Process process;
	readonly List<string> lines = new List<string>();
	bool disposed;

	public ContentServerProcess()
	{
		Port = FreePort();
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContentServer.exe");
		// Under a shell that stops the server when its input closes, so even when this process ends abruptly
		process = new Process { StartInfo = new ProcessStartInfo("sh", $"-c \"mono \\\"$0\\\" $1 & read line; kill $!\" \"{exe}\" {Port}")
			{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true } };
		process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
		process.Start();
		process.BeginOutputReadLine();
		for (int i = 0; i < 300 && Count("Content server ready") == 0; i++) Thread.Sleep(50);
		if (Count("Content server ready") == 0) throw new TimeoutException("The content server did not start:\n" + Output);
	}

	/// <summary>The lines the server wrote that start so, e.g. "POST /unlock_badge -> 200".</summary>
	public int Count(string start)
	{
		lock (lines) return lines.Count(o => o.StartsWith(start));
	}

	public string Output
	{
		get { lock (lines) return string.Join("\n", lines); }
	}

	/// <summary>The game's content server is this one; the relay's port has nobody, and the lobby directory is off.</summary>
	public void PointAt(GameHarness game)
	{
		File.WriteAllText(Path.Combine(game.SoftData, "HOSTS.XML"),
			$"<HOSTS><API addr=\"127.0.0.1\" port=\"{Port}\"/><BROADCAST addr=\"127.0.0.1\"/><RELAY addr=\"127.0.0.1\" port=\"{FreePort()}\"/></HOSTS>");
	}

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		process.StandardInput.Close();
		if (!process.WaitForExit(5000)) process.Kill();
		process.Dispose();
	}
}
