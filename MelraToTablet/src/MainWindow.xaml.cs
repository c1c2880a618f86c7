/*
 * Main window of a tray app. It adds a log appender whose entries feed the log view, saves a
 * default local sync folder if none is set, and builds the API client, a file synchronizer with a
 * per-user cache folder, and a communicator that starts listening. A polling loop started by the
 * constructor copies the synchronizer's operations into an observable list bound to the status
 * view, marks finished ones complete and removes them later. Closing only minimizes the window
 * unless the tray Quit item set the close flag; after a real close, synchronization is stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MelraTo.Common;
using MelraTo.Synchronizer;
using ZeusApi;

namespace MelraToTablet
{
	/// <summary>
	/// One row of the status view; Status and Progress raise change notifications so a bound row
	/// updates when the polling loop changes them.
	/// </summary>
	public class SyncStatusItem : BindableBase
	{
		string _status;
		long _progress;

		public string CloudPath { get; set; }
		public string Filename { get; set; }
		public string Status { get { return _status; } set { SetProperty(ref _status, value, "Status"); } }
		public long Progress { get { return _progress; } set { SetProperty(ref _progress, value, "Progress"); } }
	}

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		static readonly log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		ZeusClient _apiClient;
		FileSynchronizer _synchronizer;
		Communicator _communicator;
		Submitter _submitter;
		private bool _okToClose;
		readonly Mutex _syncMutex = new Mutex(true, "MELRATO MOBILE");
		public ObservableCollection<SyncStatusItem> _statusItems = new ObservableCollection<SyncStatusItem>();
		/// <summary>
		/// Rows already scheduled for removal, so later polling passes don't schedule the same row
		/// again.
		/// </summary>
		List<SyncStatusItem> _completedStatusItems = new List<SyncStatusItem>();
		LogsForDisplay _logsForDisplay = new LogsForDisplay();

		public MainWindow()
		{
			InitializeComponent();

			var menu = new ContextMenuStrip();
			menu.Items.Add(Properties.Strings.Quit).Click += TrayMenuQuit_Click;
			MinimizeToTray.EnableMinimizeToTray(this, menu);

			var repository = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
			repository.Root.AddAppender(_logsForDisplay);

			var version = System.Windows.Forms.Application.ProductVersion;
			_log.Info("Version: " + version);
			LogView.ItemsSource = _logsForDisplay;

			_apiClient = new ZeusClient();
			_submitter = new Submitter();

			// Runs only when the setting is blank: it defaults to "Survey Pro Jobs" under the
			// shared documents folder and saves that.
			if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalSyncPath))
			{
				var sharedDocs = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
				sharedDocs = System.IO.Path.Combine(sharedDocs, "Survey Pro Jobs");
				Properties.Settings.Default.LocalSyncPath = sharedDocs;
				Properties.Settings.Default.Save();
			}

			var syncCachePath = System.IO.Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
				"Northwind Geo", "MelraToTablet", "SyncCache");
			_synchronizer = new FileSynchronizer(_apiClient, syncCachePath);

			_communicator = new Communicator(_synchronizer, _apiClient);
			_communicator.StartListening();

			StatusView.ItemsSource = _statusItems;

			// Not awaited; after each delay the loop resumes on the window's dispatcher context,
			// so the bound collection is changed on the UI thread.
			UpdateStatus();
		}

		/// <summary>
		/// Polls every 0.1 s with no exit; any exception is logged at Debug level and ends the loop
		/// for good. Rows are matched by CloudPath: a new operation is inserted at the top with
		/// text chosen by its kind, while an existing row only gets its progress updated.
		/// </summary>
		public async void UpdateStatus()
		{
			try
			{
				while (true)
				{
					await Task.Delay(TimeSpan.FromSeconds(0.1));

					var syncOperations = _synchronizer.SyncOperations;

					foreach (var op in syncOperations)
					{
						var item = _statusItems.FirstOrDefault(i => i.CloudPath == op.CloudPath);
						if (item == null)
						{
							item = new SyncStatusItem
							{
								CloudPath = op.CloudPath,
								Filename = System.IO.Path.GetFileName(op.CloudPath),
								Status = op.Kind == FileSyncOperationKind.Download ? "Downloading..." : "Uploading...",
								Progress = op.PercentComplete
							};
							_statusItems.Insert(0, item);
						}
						else
						{
							item.Progress = op.PercentComplete;
						}
					}

					// Any row whose CloudPath no longer appears among the operations is marked
					// Complete; this repeats on every pass, so removal must ignore repeats.
					foreach (var item in _statusItems)
					{
						var op = syncOperations.FirstOrDefault(o => o.CloudPath == item.CloudPath);
						if (op == null)
						{
							item.Status = "Complete";
							RemoveStatusItemAfterDelay(item);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Debug("Exception updating status", ex);
			}
		}

		/// <summary>
		/// Example: a row completes at 0 s; the passes at 0.1 s and 0.2 s return early here, and at
		/// 3 s it leaves both lists.
		/// </summary>
		private async void RemoveStatusItemAfterDelay(SyncStatusItem item)
		{
			if (_completedStatusItems.Contains(item))
				return;

			_completedStatusItems.Add(item);

			await Task.Delay(TimeSpan.FromSeconds(3));

			_statusItems.Remove(item);
			_completedStatusItems.Remove(item);
		}

		private void TrayMenuQuit_Click(object sender, EventArgs e)
		{
			_okToClose = true;
			this.Close();
		}

		/// <summary>
		/// Reached only when closing wasn't cancelled, which means after the tray Quit item.
		/// </summary>
		private async void Window_Closed(object sender, EventArgs e)
		{
			await _synchronizer.StopSynchronizingAsync();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// minimize to tray instead of closing the window.
			if (!_okToClose)
			{
				e.Cancel = true;
				WindowState = WindowState.Minimized;
			}
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// The Tag records whether the user scrolled: any upward move sets "UserScroll", and a
		/// downward move that reaches the bottom (offset plus viewport equals extent) clears it.
		/// </summary>
		private void LogView_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (e.VerticalChange < 0)
			{
				LogView.Tag = "UserScroll";
			}
			else if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight == e.ExtentHeight)
			{
				LogView.Tag = "";
			}
		}
	}
}
