/*
 * Runs an external engine with one strategy line as protection, and can search a strategy list in
 * the background for the first line whose engine lets the probe address answer. Loaded builds the
 * engine and reads the paths and the probe address from app settings, and every visible change
 * goes through ShowState, which also raises UiStateChanged for the tray. While a selection task is
 * set, toggling and a second selection are refused and engine exits go unreported.
 * SelectionFinished runs on the UI thread, clears the selection state and keeps a found strategy
 * for later toggles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zephyr
{
	public partial class MainWindow : Window
	{
		private ProtectionEngine _engine;
		private string _strategiesPath;
		private string _probeUrl;
		// The strategy the last selection found; until then the list's first line is used.
		private string _currentStrategy;
		/// <summary>
		/// Set together in SelectButton_Click and cleared together in SelectionFinished, so a
		/// non-null task means a selection is busy.
		/// </summary>
		private CancellationTokenSource _selectionCancellation;
		private Task<string> _selectionTask;

		public MainWindow()
		{
			InitializeComponent();
			Loaded += MainWindow_Loaded;
		}

		public event EventHandler UiStateChanged;

		public bool IsProtectionRunning
		{
			// False before Loaded has created the engine.
			get { return _engine != null && _engine.IsRunning; }
		}

		public bool IsSelectionBusy
		{
			get { return _selectionTask != null; }
		}

		public void ToggleProtectionFromTray()
		{
			ToggleProtection();
		}

		public void StopProtectionForExit()
		{
			if (_selectionTask != null)
			{
				// Select stops between strategies and WaitForProbe stops polling once this is
				// seen, and Select then leaves no engine running.
				_selectionCancellation.Cancel();
				try
				{
					// The selection may be starting an engine right now, so its end is awaited
					// before the last Stop.
					_selectionTask.Wait();
				}
				catch (AggregateException)
				{
				}
			}

			if (_engine != null)
			{
				_engine.Stop();
			}
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// Both paths from settings are joined to the executable's directory, while the probe
			// address is used as written.
			_engine = new ProtectionEngine(Path.Combine(baseDirectory, ConfigurationManager.AppSettings["EnginePath"]));
			_engine.Exited += Engine_Exited;
			_strategiesPath = Path.Combine(baseDirectory, ConfigurationManager.AppSettings["StrategiesPath"]);
			_probeUrl = ConfigurationManager.AppSettings["ProbeUrl"];
			ShowState("Защита отключена");
		}

		private void Engine_Exited(object sender, EventArgs e)
		{
			// A selection starts and ends engines itself and reports only its result.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The check runs when the dispatched action runs on the UI thread, not at the
				// moment the engine ended.
				if (!IsSelectionBusy)
				{
					ShowState("Движок завершился, защита отключена");
				}
			}));
		}

		private void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleProtection();
		}

		private void ToggleProtection()
		{
			if (IsSelectionBusy)
			{
				return;
			}

			if (_engine.IsRunning)
			{
				_engine.Stop();
				ShowState("Защита отключена");
				return;
			}

			// Example: with no selection yet and a list of "--a" and "--b", the toggle starts
			// "--a".
			string strategy = _currentStrategy;
			if (strategy == null)
			{
				List<string> strategies = LoadStrategies();
				if (strategies.Count == 0)
				{
					// LoadStrategies has already shown why nothing starts.
					return;
				}

				strategy = strategies[0];
			}

			try
			{
				_engine.Start(strategy);
			}
			catch (Win32Exception ex)
			{
				ShowState("Не удалось запустить движок: " + ex.Message);
				return;
			}

			ShowState("Защита включена: " + strategy);
		}

		private void SelectButton_Click(object sender, RoutedEventArgs e)
		{
			if (IsSelectionBusy)
			{
				return;
			}

			List<string> strategies = LoadStrategies();
			if (strategies.Count == 0)
			{
				return;
			}

			_selectionCancellation = new CancellationTokenSource();
			CancellationToken token = _selectionCancellation.Token;
			ProtectionEngine engine = _engine;
			string probeUrl = _probeUrl;
			// The lambda captures locals, so the pool thread reads no window fields while
			// SelectionFinished changes them on the UI thread.
			_selectionTask = Task.Run(() => engine.Select(strategies, probeUrl, token));
			// This scheduler runs the continuation on the UI thread, whether the task faulted or
			// not, so it can touch controls and fields without a lock.
			_selectionTask.ContinueWith(SelectionFinished, TaskScheduler.FromCurrentSynchronizationContext());
			// Called after the task is set, so both buttons are disabled.
			ShowState("Подбор стратегии…");
		}

		private void SelectionFinished(Task<string> selection)
		{
			// Cleared before any ShowState so the buttons are enabled again and engine exits are
			// reported again.
			_selectionTask = null;
			_selectionCancellation.Dispose();
			_selectionCancellation = null;

			if (selection.IsFaulted)
			{
				// Select catches nothing from Start, so a missing engine ends here, unwrapped from
				// the AggregateException.
				ShowState("Подбор прерван: " + selection.Exception.GetBaseException().Message);
				return;
			}

			if (selection.Result == null)
			{
				// Select returns null both when no strategy passed and when it was cancelled, and
				// the earlier found strategy is kept.
				ShowState("Ни одна стратегия не работает");
				return;
			}

			// The engine Select left running already uses this strategy, and later toggles reuse
			// it.
			_currentStrategy = selection.Result;
			ShowState("Найдена стратегия, защита включена: " + selection.Result);
		}

		private List<string> LoadStrategies()
		{
			List<string> strategies = ProtectionEngine.ReadStrategies(_strategiesPath);
			if (strategies.Count == 0)
			{
				ShowState("Список стратегий не найден или пуст: " + _strategiesPath);
			}

			return strategies;
		}

		/// <summary>
		/// Shows the message and the buttons for the current state, and tells App to refresh
		/// the tray.
		/// </summary>
		private void ShowState(string message)
		{
			_statusText.Text = message;
			_toggleButton.Content = IsProtectionRunning ? "Отключить" : "Включить";
			_toggleButton.IsEnabled = !IsSelectionBusy;
			_selectButton.IsEnabled = !IsSelectionBusy;

			// Copying the handler first keeps a subscriber that leaves between the check and the
			// call from causing a null call.
			EventHandler handler = UiStateChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
