using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ixledor.Analytics.Tests
{
	/// <summary>
	/// One test's machine: its own install dir, and the collector stand-in as its Google Analytics
	/// server, reached through http_proxy. The registry and the install dir of in-process
	/// reporters are one per test run, so tests take turns (xunit.runner.json).
	/// </summary>
	class Host : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string RunDir = Path.Combine(Bin, "machine");

		public readonly string Dir = Path.Combine(RunDir, Guid.NewGuid().ToString("N"));
		public readonly int Port;
		public readonly List<string> Hits = new List<string>();
		Process collector;

		static Host()
		{
			// Before the first registry access or Reporter: HKLM, and the install dir of
			// in-process reporters, in this run's own folder, emptied of the last run's.
			if (Directory.Exists(RunDir))
				Directory.Delete(RunDir, true);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunDir, "registry"));
			Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(RunDir, "in-process"));
		}

		public Host()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
		}

		public string QueueFile
		{
			get { return Path.Combine(Dir, "Ixledor", "analytics_queue.xml"); }
		}

		public void StartCollector()
		{
			collector = Start(Path.Combine(Bin, "Collector.exe"), Port.ToString());
			bool listening = false;
			collector.OutputDataReceived += (s, e) => {
				lock (Hits)
				{
					if (e.Data == null)
						return;
					if (listening)
						Hits.Add(e.Data);
					listening = true;
				}
			};
			collector.BeginOutputReadLine();
			Poll(() => listening);
		}

		/// <summary>
		/// Starts the program with these arguments.
		/// </summary>
		public Process Launch(params string[] args)
		{
			return Start(Path.Combine(Bin, "Ixledor.Analytics.exe"), string.Join(" ", args));
		}

		/// <summary>
		/// Runs the program with these arguments, waits for it to end and returns what it printed;
		/// it ends well, whatever the arguments.
		/// </summary>
		public string Run(params string[] args)
		{
			Process program = Launch(args);
			string output = program.StandardOutput.ReadToEnd();
			program.WaitForExit();
			Assert.Equal(0, program.ExitCode);
			return output;
		}

		Process Start(string exe, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["ProgramFiles(x86)"] = Dir;
			psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
			return Process.Start(psi);
		}

		/// <summary>
		/// The URL and the User-Agent of hit number n (from 1), once it has arrived.
		/// </summary>
		public string[] Hit(int n)
		{
			Poll(() => Hits.Count >= n);
			lock (Hits)
				return Hits[n - 1].Split(new[] { ' ' }, 2);
		}

		static void Poll(Func<bool> done)
		{
			Stopwatch waited = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "timed out");
				Thread.Sleep(50);
			}
		}

		public void Dispose()
		{
			if (collector != null)
			{
				collector.Kill();
				collector.WaitForExit();
			}
		}
	}
}
