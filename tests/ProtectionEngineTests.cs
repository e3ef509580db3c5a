/*
 * xUnit tests that run ProtectionEngine against the script at stubs/engine.py with "--port=N"
 * strategies on loopback ports picked by FreePort. Answers polls a port over HTTP to tell whether
 * an engine listens there. The tests cover starting, replacing and stopping, an engine that ends
 * at once or is missing, reading the strategy file, and selection that succeeds, finds nothing or
 * is cancelled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Zephyr.Tests
{
	/// <summary>
	/// Drives ProtectionEngine with the stand-in engine under stubs/, on free ports of 127.0.0.1.
	/// </summary>
	public class ProtectionEngineTests
	{
		private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

		[Fact]
		public void SwitchingOnRunsTheEngineAndSwitchingOffEndsIt()
		{
			int first = FreePort();
			int second = FreePort();
			ProtectionEngine engine = new ProtectionEngine(StubEngine());

			engine.Start("--port=" + first);
			Assert.True(Answers(first, TimeSpan.FromSeconds(10)));

			// Starting while one runs replaces it.
			engine.Start("--port=" + second);
			Assert.True(Answers(second, TimeSpan.FromSeconds(10)));
			// A zero wait makes Answers try once, and this passes right away because Start stops
			// the first engine and waits for its exit.
			Assert.False(Answers(first, TimeSpan.Zero));

			engine.Stop();
			Assert.False(engine.IsRunning);
			Assert.False(Answers(second, TimeSpan.Zero));
			// With no engine left, Stop returns at its null check, so a second call must not
			// throw.
			engine.Stop();
		}

		[Fact]
		public void RejectedStrategyOrMissingEngineLeavesProtectionOff()
		{
			ProtectionEngine engine = new ProtectionEngine(StubEngine());
			ManualResetEventSlim exited = new ManualResetEventSlim();
			engine.Exited += (sender, args) => exited.Set();
			// An empty argument string makes the engine end by itself, and Exited fires only for
			// the engine still current.
			engine.Start("");
			Assert.True(exited.Wait(TimeSpan.FromSeconds(10)));
			Assert.False(engine.IsRunning);

			ProtectionEngine missing = new ProtectionEngine(Path.Combine(Path.GetTempPath(), "no-such-engine"));
			// process.Start throws before _process is set, so the engine stays not running.
			Assert.Throws<Win32Exception>(() => missing.Start("--port=" + FreePort()));
			Assert.False(missing.IsRunning);
		}

		[Fact]
		public void StrategyListSkipsBlankLinesAndAMissingFileHasNone()
		{
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, new[] { "--port=1", "", "   ", " --port=2 " });
			// Trim turns " --port=2 " into "--port=2", and the empty and whitespace-only lines are
			// dropped.
			Assert.Equal(new[] { "--port=1", "--port=2" }, ProtectionEngine.ReadStrategies(path));

			File.Delete(path);
			Assert.Empty(ProtectionEngine.ReadStrategies(path));
		}

		[Fact]
		public void SelectionPicksTheFirstStrategyThatMakesTheProbePass()
		{
			int first = FreePort();
			int second = FreePort();
			ProtectionEngine engine = new ProtectionEngine(StubEngine());

			// The probe targets the second port, so the first engine listens yet fails for the
			// full five-second window, is stopped, and the second then passes.
			string found = engine.Select(new[] { "--port=" + first, "--port=" + second }, "http://127.0.0.1:" + second + "/", CancellationToken.None);

			Assert.Equal("--port=" + second, found);
			Assert.True(engine.IsRunning);
			Assert.False(Answers(first, TimeSpan.Zero));
			engine.Stop();
		}

		[Fact]
		public void SelectionWithNoPassingStrategyLeavesNoEngine()
		{
			int port = FreePort();
			ProtectionEngine engine = new ProtectionEngine(StubEngine());

			// The "" engine ends at once, ending its probe early, and the second listens on a port
			// the probe never asks, so both fail.
			string found = engine.Select(new[] { "", "--port=" + port }, "http://127.0.0.1:" + FreePort() + "/", CancellationToken.None);

			Assert.Null(found);
			Assert.False(engine.IsRunning);
			Assert.False(Answers(port, TimeSpan.Zero));
		}

		[Fact]
		public void CancelledSelectionEndsEarlyAndStopsTheEngine()
		{
			int port = FreePort();
			ProtectionEngine engine = new ProtectionEngine(StubEngine());
			Stopwatch elapsed = Stopwatch.StartNew();

			// Cancelling after one second wakes the probe wait, so Select stops the first engine
			// and breaks before the second.
			using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
			{
				string found = engine.Select(new[] { "--port=" + port, "--port=" + FreePort() }, "http://127.0.0.1:" + FreePort() + "/", cancellation.Token);
				Assert.Null(found);
			}

			// One strategy alone gets five seconds, so an end before that is the cancellation's.
			Assert.True(elapsed.Elapsed < TimeSpan.FromSeconds(4));
			Assert.False(engine.IsRunning);
			Assert.False(Answers(port, TimeSpan.Zero));
		}

		private static string StubEngine([CallerFilePath] string testFile = "")
		{
			// CallerFilePath gives this file's compile-time path, so the script is found next to
			// the tests folder whatever the working directory.
			return Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "engine.py");
		}

		private static int FreePort()
		{
			// Port 0 lets the system choose a free port, and the listener is stopped so an engine
			// can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Asks the port at least once, and again until it answers or the wait is over.
		/// </summary>
		private static bool Answers(int port, TimeSpan wait)
		{
			Stopwatch elapsed = Stopwatch.StartNew();
			while (true)
			{
				try
				{
					Client.GetAsync("http://127.0.0.1:" + port + "/").GetAwaiter().GetResult().Dispose();
					return true;
				}
				catch (HttpRequestException)
				{
				}

				// Checked after the first attempt, so a zero wait still asks once, and tries are
				// 100 ms apart.
				if (elapsed.Elapsed >= wait)
				{
					return false;
				}

				Thread.Sleep(100);
			}
		}
	}
}
