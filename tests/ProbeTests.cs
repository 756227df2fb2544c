using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The monitoring service stand-in on a free port, a listening target for the probe, and a
	/// tickets file that points at it.
	/// </summary>
	public class MonitoringServiceFixture : IDisposable
	{
		public readonly int Port = FreePort();
		private readonly TcpListener target = new TcpListener(IPAddress.Loopback, 0);
		private readonly Process service;
		private readonly List<string> lines = new List<string>();

		public MonitoringServiceFixture()
		{
			target.Start();
			string tickets = Path.GetTempFileName();
			string args = "/TARGET:127.0.0.1 /USER:bob /PASSWORD:secret /PROBESECONDS:1 /TARGETPORT:";
			// There are three tickets: ok points at the live target, closed points at a port whose
			// listener was just stopped, and nouser has an empty /USER: value.
			File.WriteAllLines(tickets, new string[] {
				"ok " + args + ((IPEndPoint)target.LocalEndpoint).Port,
				"closed " + args + FreePort(),
				"nouser " + args.Replace("bob", "") + ((IPEndPoint)target.LocalEndpoint).Port });
			service = Mono("MonitoringService.exe", Port + " " + tickets);
			// Output lines arrive on a background thread, so every read and write of lines takes
			// the same lock.
			service.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
			service.BeginOutputReadLine();
			// Waits up to about ten seconds for the service to announce itself; the result is not
			// checked.
			Line("Listening");
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static Process Mono(string exe, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		/// <summary>
		/// The first line the service printed that starts with prefix, waiting a few seconds for it.
		/// </summary>
		public string Line(string prefix)
		{
			// 100 polls of 100 ms give a wait of roughly ten seconds before null.
			for (int i = 0; i < 100; i++)
			{
				lock (lines)
				{
					string line = lines.FirstOrDefault(l => l.StartsWith(prefix));
					if (line != null) return line;
				}
				Thread.Sleep(100);
			}
			return null;
		}

		public int Count
		{
			get { lock (lines) return lines.Count; }
		}

		public void Dispose()
		{
			service.Kill();
			target.Stop();
		}
	}

	public class ProbeTests : IClassFixture<MonitoringServiceFixture>
	{
		private readonly MonitoringServiceFixture service;
		private readonly string errLog = Path.GetTempFileName();

		public ProbeTests(MonitoringServiceFixture service)
		{
			this.service = service;
		}

		private int RunProbe(string dexID)
		{
			Process probe = MonitoringServiceFixture.Mono("QuadaNia.exe", String.Format(
				"/HOST:http://127.0.0.1 /PORT:{0} {1} /ERRLOG:{2}", service.Port, dexID, errLog));
			// Draining stdout before waiting keeps the probe from stalling on a full pipe; the
			// probe then gets up to 60 seconds to exit.
			probe.StandardOutput.ReadToEnd();
			Assert.True(probe.WaitForExit(60000));
			return probe.ExitCode;
		}

		[Fact]
		public void ProbeLogsOnReportsAndExitsAfterProbeSeconds()
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			Assert.Equal(1, RunProbe("/DEXID:ok"));
			// PROBESECONDS:1 in the ticket means that a successful run lasts at least a second,
			// and exit code 1 is expected even here.
			Assert.True(stopwatch.ElapsedMilliseconds >= 1000);
			Assert.Matches(@"^ok \d+,11\|\d+,8\|\d+,7\|$", service.Line("ok "));
		}

		[Fact]
		public void ProbeReportsWhereItFails()
		{
			// The run without a dexID never reaches the service and the unknown run adds one line,
			// so the count grows by exactly one across both runs.
			int before = service.Count;
			Assert.Equal(1, RunProbe(""));
			Assert.Contains("Bad param - missing port or dexID", File.ReadAllText(errLog));

			Assert.Equal(1, RunProbe("/DEXID:unknown"));
			// The service knows no such ticket and answers with its failure code, yet the probe
			// still reports, with a single entry.
			Assert.Matches(@"^unknown \d+,4\|$", service.Line("unknown "));
			Assert.Equal(before + 1, service.Count);

			Assert.Equal(1, RunProbe("/DEXID:closed"));
			Assert.Matches(@"^closed \d+,11\|\d+,9\|$", service.Line("closed "));

			Assert.Equal(1, RunProbe("/DEXID:nouser"));
			Assert.Matches(@"^nouser \d+,11\|\d+,8\|\d+,6\|$", service.Line("nouser "));
		}
	}
}
