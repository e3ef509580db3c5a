using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Zephyr
{
	/// <summary>
	/// Protection is on while the external engine runs with the arguments of one strategy.
	/// The class holds no WPF, so the window and the tests drive it alike.
	/// </summary>
	public sealed class ProtectionEngine
	{
		// How long one strategy gets to make the probe pass during a selection.
		private static readonly TimeSpan ProbeWindow = TimeSpan.FromSeconds(5);
		private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(250);
		private static readonly HttpClient ProbeClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

		private readonly string _enginePath;
		// The selection runs off the UI thread while the window reads the state, so the
		// current process is only read and replaced under this lock.
		private readonly object _sync = new object();
		private Process _process;

		public ProtectionEngine(string enginePath)
		{
			_enginePath = enginePath;
		}

		/// <summary>
		/// Raised on a pool thread when the running engine ends by itself, not through Stop.
		/// </summary>
		public event EventHandler Exited;

		public bool IsRunning
		{
			get
			{
				lock (_sync)
				{
					return _process != null && !_process.HasExited;
				}
			}
		}

		/// <summary>
		/// One strategy per non-blank line; a missing file gives none.
		/// </summary>
		public static List<string> ReadStrategies(string path)
		{
			List<string> strategies = new List<string>();
			if (!File.Exists(path))
			{
				return strategies;
			}

			foreach (string line in File.ReadAllLines(path))
			{
				string strategy = line.Trim();
				if (strategy.Length > 0)
				{
					strategies.Add(strategy);
				}
			}

			return strategies;
		}

		/// <summary>
		/// Starts the engine with one strategy's arguments, in place of any engine that runs.
		/// A missing engine throws Win32Exception.
		/// </summary>
		public void Start(string arguments)
		{
			Stop();

			Process process = new Process();
			process.StartInfo = new ProcessStartInfo(_enginePath, arguments);
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.CreateNoWindow = true;
			process.EnableRaisingEvents = true;
			process.Exited += Process_Exited;

			// Exited waits for the lock, so an engine that rejects its strategy at once is still
			// seen as the current one.
			lock (_sync)
			{
				process.Start();
				_process = process;
			}
		}

		public void Stop()
		{
			Process process;
			lock (_sync)
			{
				process = _process;
				_process = null;
			}

			if (process == null)
			{
				return;
			}

			try
			{
				process.Kill();
			}
			catch (InvalidOperationException)
			{
				// The engine had already ended by itself.
			}

			process.WaitForExit();
			process.Dispose();
		}

		/// <summary>
		/// Tries the strategies in order and returns the first one that makes the probe pass,
		/// leaving the engine running with it. Returns null, with no engine left, when none
		/// passes or the selection is cancelled.
		/// </summary>
		public string Select(IEnumerable<string> strategies, string probeUrl, CancellationToken token)
		{
			foreach (string strategy in strategies)
			{
				if (token.IsCancellationRequested)
				{
					break;
				}

				Start(strategy);
				if (WaitForProbe(probeUrl, token))
				{
					return strategy;
				}

				Stop();
			}

			return null;
		}

		private bool WaitForProbe(string probeUrl, CancellationToken token)
		{
			Stopwatch elapsed = Stopwatch.StartNew();
			while (IsRunning && elapsed.Elapsed < ProbeWindow && !token.IsCancellationRequested)
			{
				try
				{
					// Any HTTP answer means the address is reachable, whatever its status.
					using (HttpResponseMessage response = ProbeClient.GetAsync(probeUrl, token).GetAwaiter().GetResult())
					{
						return true;
					}
				}
				catch (HttpRequestException)
				{
				}
				catch (OperationCanceledException)
				{
				}

				// The engine needs a moment before it carries traffic, so the probe is repeated.
				token.WaitHandle.WaitOne(ProbeInterval);
			}

			return false;
		}

		private void Process_Exited(object sender, EventArgs e)
		{
			lock (_sync)
			{
				// An engine ended through Stop is no longer the current one, and its end is expected.
				if (sender != _process)
				{
					return;
				}
			}

			EventHandler handler = Exited;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
