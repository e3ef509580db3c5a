/*
 * Keeps one copy of this WPF app running per session and leaves it living in the notification area
 * after its window is closed. A named mutex decides which process is first. A later launch signals
 * a named event and exits. In the first process a thread-pool wait on that event marshals to the
 * dispatcher and restores the window. Closing the window only hides it, unless the exit came from
 * the tray menu. The tray menu's labels and enabled state are rebuilt from the window's
 * IsSelectionBusy and IsProtectionRunning flags whenever the window raises UiStateChanged, the
 * menu opens, or a tray action runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Zephyr
{
	public partial class App : System.Windows.Application
	{
		/// <summary>
		/// The Local\ prefix puts both kernel objects in the current session's namespace, so
		/// launches in another user session do not see this instance.
		/// </summary>
		private const string InstanceMutexName = @"Local\ZephyrGuiSingleInstance";
		private const string ActivationEventName = @"Local\ZephyrGuiActivate";
		/// <summary>
		/// Items have AutoSize turned off, so this fixed width is what sizes the menu.
		/// </summary>
		private const int TrayMenuItemWidth = 214;

		private Mutex _instanceMutex;
		private EventWaitHandle _activationEvent;
		private RegisteredWaitHandle _activationRegistration;
		private Forms.NotifyIcon _notifyIcon;
		private Forms.ToolStripMenuItem _showMenuItem;
		private Forms.ToolStripMenuItem _toggleMenuItem;
		private Forms.ToolStripMenuItem _exitMenuItem;
		/// <summary>
		/// Only ExitApplication sets this. MainWindow_Closing reads it to decide between letting
		/// the close go ahead and cancelling it into a hide.
		/// </summary>
		private bool _allowExit;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// When another process owns the mutex, it has already been signalled, and this process
			// quits before any window or tray icon exists.
			if (!AcquireSingleInstance())
			{
				Shutdown();
				return;
			}

			// Hiding or closing the main window must not end the process. Only an explicit
			// Shutdown does.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			MainWindow mainWindow = new MainWindow();
			MainWindow = mainWindow;
			ApplyWindowIcon(mainWindow);
			mainWindow.Closing += MainWindow_Closing;
			mainWindow.UiStateChanged += MainWindow_UiStateChanged;

			// Created before UpdateTrayMenu runs, which returns early while the menu items are
			// still null.
			InitializeNotifyIcon();
			mainWindow.Show();
			UpdateTrayMenu();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			if (_notifyIcon != null)
			{
				_notifyIcon.Visible = false;
				_notifyIcon.Dispose();
				_notifyIcon = null;
			}

			if (_activationRegistration != null)
			{
				// The pool wait is unregistered before the event handle is closed, so the wait no
				// longer uses a closed handle.
				_activationRegistration.Unregister(null);
				_activationRegistration = null;
			}

			if (_activationEvent != null)
			{
				_activationEvent.Close();
				_activationEvent = null;
			}

			if (_instanceMutex != null)
			{
				// ReleaseMutex throws if the current thread does not own the mutex, for example in
				// a second instance where createdNew was false; the exception is swallowed so
				// disposal still happens.
				try
				{
					_instanceMutex.ReleaseMutex();
				}
				catch
				{
				}

				_instanceMutex.Dispose();
				_instanceMutex = null;
			}

			base.OnExit(e);
		}

		private bool AcquireSingleInstance()
		{
			bool createdNew;
			// Ownership is granted only when the mutex is newly created. A second process gets a
			// handle without owning it.
			_instanceMutex = new Mutex(true, InstanceMutexName, out createdNew);

			if (!createdNew)
			{
				TrySignalExistingInstance();
				return false;
			}

			bool activationCreated;
			// With AutoReset, each Set releases one wait and then clears, so every further launch
			// causes exactly one restore.
			_activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName, out activationCreated);
			// Passing false for executeOnlyOnce keeps the wait registered after each signal. The
			// callback runs on a thread-pool thread.
			_activationRegistration = ThreadPool.RegisterWaitForSingleObject(_activationEvent, OnActivationRequested, null, Timeout.Infinite, false);
			return true;
		}

		private static void TrySignalExistingInstance()
		{
			try
			{
				// OpenExisting throws if the event does not exist yet, such as when the first
				// instance has taken the mutex but not created the event; the launch then simply
				// exits.
				using (EventWaitHandle remoteEvent = EventWaitHandle.OpenExisting(ActivationEventName))
				{
					remoteEvent.Set();
				}
			}
			catch
			{
			}
		}

		private void OnActivationRequested(object state, bool timedOut)
		{
			if (timedOut)
			{
				return;
			}

			// WPF objects belong to the UI thread, so the restore is queued on the dispatcher
			// instead of running on the pool thread.
			Dispatcher.BeginInvoke(new Action(RestoreMainWindow));
		}

		private void RestoreMainWindow()
		{
			MainWindow window = MainWindow as MainWindow;
			if (window == null)
			{
				return;
			}

			if (!window.IsVisible)
			{
				window.Show();
			}

			if (window.WindowState == WindowState.Minimized)
			{
				window.WindowState = WindowState.Normal;
			}

			window.ShowInTaskbar = true;
			window.Activate();
			// Setting and then clearing Topmost raises the window above other windows without
			// leaving it pinned on top.
			window.Topmost = true;
			window.Topmost = false;
			window.Focus();
			UpdateTrayMenu();
		}

		private void HideMainWindow()
		{
			MainWindow window = MainWindow as MainWindow;
			if (window == null)
			{
				return;
			}

			window.Hide();
			UpdateTrayMenu();
		}

		private void InitializeNotifyIcon()
		{
			_notifyIcon = new Forms.NotifyIcon();
			_notifyIcon.Icon = LoadNotifyIcon();
			_notifyIcon.Text = "Zephyr Network";
			_notifyIcon.Visible = true;
			_notifyIcon.DoubleClick += (sender, args) => RestoreMainWindow();

			Forms.ContextMenuStrip menu = new Forms.ContextMenuStrip();
			menu.ShowImageMargin = false;
			menu.ShowCheckMargin = false;
			menu.Opening += TrayMenu_Opening;
			ApplyTrayMenuStyle(menu);

			// These captions are set again by UpdateTrayMenu, which owns the menu text from then
			// on.
			_showMenuItem = new Forms.ToolStripMenuItem("Открыть");
			_showMenuItem.Click += (sender, args) => RestoreMainWindow();
			ConfigureTrayMenuItem(_showMenuItem);

			_toggleMenuItem = new Forms.ToolStripMenuItem("Включить");
			_toggleMenuItem.Click += ToggleMenuItem_Click;
			ConfigureTrayMenuItem(_toggleMenuItem);

			_exitMenuItem = new Forms.ToolStripMenuItem("Закрыть");
			_exitMenuItem.Click += ExitMenuItem_Click;
			ConfigureTrayMenuItem(_exitMenuItem);

			menu.Items.Add(_showMenuItem);
			menu.Items.Add(_toggleMenuItem);
			menu.Items.Add(_exitMenuItem);
			_notifyIcon.ContextMenuStrip = menu;
		}

		private void TrayMenu_Opening(object sender, CancelEventArgs e)
		{
			UpdateTrayMenu();
		}

		private void ToggleMenuItem_Click(object sender, EventArgs e)
		{
			MainWindow window = MainWindow as MainWindow;
			if (window == null)
			{
				return;
			}

			window.ToggleProtectionFromTray();
			UpdateTrayMenu();
		}

		private void ExitMenuItem_Click(object sender, EventArgs e)
		{
			ExitApplication();
		}

		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			if (_allowExit)
			{
				return;
			}

			// Cancelling turns the close into a hide, so the process and tray icon stay alive.
			e.Cancel = true;
			HideMainWindow();
		}

		private void MainWindow_UiStateChanged(object sender, EventArgs e)
		{
			UpdateTrayMenu();
		}

		private void ExitApplication()
		{
			// Set before Close so MainWindow_Closing, if it still runs, lets the close proceed.
			// The handlers are also detached before Close for the same reason.
			_allowExit = true;

			MainWindow window = MainWindow as MainWindow;
			if (window != null)
			{
				// Protection is stopped before the window closes and Shutdown is called.
				window.StopProtectionForExit();
				window.Closing -= MainWindow_Closing;
				window.UiStateChanged -= MainWindow_UiStateChanged;
				window.Close();
			}

			Shutdown();
		}

		/// <summary>
		/// Priority runs busy, then running, then ready. While IsSelectionBusy is true the toggle
		/// item is disabled whatever IsProtectionRunning says.
		/// </summary>
		private void UpdateTrayMenu()
		{
			MainWindow window = MainWindow as MainWindow;
			if (window == null || _toggleMenuItem == null || _showMenuItem == null)
			{
				return;
			}

			_showMenuItem.Enabled = true;
			_showMenuItem.Text = "Открыть";

			if (window.IsSelectionBusy)
			{
				_toggleMenuItem.Text = "Включить";
				_toggleMenuItem.Enabled = false;
				SafeSetTrayText("Zephyr Network • подбор");
				return;
			}

			_toggleMenuItem.Enabled = true;

			if (window.IsProtectionRunning)
			{
				_toggleMenuItem.Text = "Отключить";
				SafeSetTrayText("Zephyr Network • активно");
				return;
			}

			_toggleMenuItem.Text = "Включить";
			SafeSetTrayText("Zephyr Network • готов");
		}

		private void SafeSetTrayText(string text)
		{
			if (_notifyIcon == null)
			{
				return;
			}

			try
			{
				// NotifyIcon rejects tooltip text above its length limit, so longer text is cut to
				// the first 63 characters, and any remaining failure falls back to the plain name.
				_notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
			}
			catch
			{
				_notifyIcon.Text = "Zephyr Network";
			}
		}

		private static void ApplyTrayMenuStyle(Forms.ContextMenuStrip menu)
		{
			menu.RenderMode = Forms.ToolStripRenderMode.Professional;
			// The custom color table supplies the dark background, border and hover colors the
			// professional renderer paints with.
			menu.Renderer = new Forms.ToolStripProfessionalRenderer(new TrayMenuColorTable());
			menu.BackColor = Drawing.Color.FromArgb(14, 18, 26);
			menu.ForeColor = Drawing.Color.FromArgb(236, 241, 248);
			menu.Font = new Drawing.Font("Segoe UI Semibold", 9.5f, Drawing.FontStyle.Regular, Drawing.GraphicsUnit.Point);
			menu.Padding = new Forms.Padding(0, 6, 0, 6);
			menu.Margin = new Forms.Padding(0);
		}

		private static void ConfigureTrayMenuItem(Forms.ToolStripMenuItem item)
		{
			item.AutoSize = false;
			item.Width = TrayMenuItemWidth;
			item.Height = 36;
			item.Margin = new Forms.Padding(0);
			item.Padding = new Forms.Padding(14, 0, 14, 0);
			item.ForeColor = Drawing.Color.FromArgb(236, 241, 248);
		}

		private static Drawing.Icon LoadNotifyIcon()
		{
			try
			{
				using (Process currentProcess = Process.GetCurrentProcess())
				{
					// Uses the icon embedded in the running executable. Any failure, such as
					// MainModule being unavailable, falls through to the stock application icon.
					Drawing.Icon icon = Drawing.Icon.ExtractAssociatedIcon(currentProcess.MainModule.FileName);
					if (icon != null)
					{
						return (Drawing.Icon)icon.Clone();
					}
				}
			}
			catch
			{
			}

			return SystemIcons.Application;
		}

		private static void ApplyWindowIcon(Window window)
		{
			try
			{
				// Loads the icon from the app's resources. If the resource is missing, the window
				// keeps its default icon.
				window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/assets/zephyr.ico", UriKind.Absolute));
			}
			catch
			{
			}
		}

		/// <summary>
		/// The selected and pressed gradients use one color at every stop, so items highlight with
		/// a flat fill. The drop-down background matches the menu's BackColor.
		/// </summary>
		private sealed class TrayMenuColorTable : Forms.ProfessionalColorTable
		{
			public override Drawing.Color ToolStripDropDownBackground
			{
				get { return Drawing.Color.FromArgb(14, 18, 26); }
			}

			public override Drawing.Color MenuBorder
			{
				get { return Drawing.Color.FromArgb(49, 57, 72); }
			}

			public override Drawing.Color MenuItemBorder
			{
				get { return Drawing.Color.FromArgb(63, 224, 146); }
			}

			public override Drawing.Color MenuItemSelected
			{
				get { return Drawing.Color.FromArgb(30, 40, 54); }
			}

			public override Drawing.Color MenuItemSelectedGradientBegin
			{
				get { return Drawing.Color.FromArgb(30, 40, 54); }
			}

			public override Drawing.Color MenuItemSelectedGradientEnd
			{
				get { return Drawing.Color.FromArgb(30, 40, 54); }
			}

			public override Drawing.Color MenuItemPressedGradientBegin
			{
				get { return Drawing.Color.FromArgb(24, 31, 42); }
			}

			public override Drawing.Color MenuItemPressedGradientMiddle
			{
				get { return Drawing.Color.FromArgb(24, 31, 42); }
			}

			public override Drawing.Color MenuItemPressedGradientEnd
			{
				get { return Drawing.Color.FromArgb(24, 31, 42); }
			}

			public override Drawing.Color ImageMarginGradientBegin
			{
				get { return Drawing.Color.FromArgb(14, 18, 26); }
			}

			public override Drawing.Color ImageMarginGradientMiddle
			{
				get { return Drawing.Color.FromArgb(14, 18, 26); }
			}

			public override Drawing.Color ImageMarginGradientEnd
			{
				get { return Drawing.Color.FromArgb(14, 18, 26); }
			}

			public override Drawing.Color SeparatorDark
			{
				get { return Drawing.Color.FromArgb(56, 65, 82); }
			}

			public override Drawing.Color SeparatorLight
			{
				get { return Drawing.Color.FromArgb(56, 65, 82); }
			}
		}
	}
}
