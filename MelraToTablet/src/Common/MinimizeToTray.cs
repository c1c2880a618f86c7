using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace MelraTo.Common
{
	public static class MinimizeToTray
	{
		/// <summary>
		/// Gives the window a tray icon carrying the menu: a minimized window is hidden and the icon
		/// shown, and a click on the icon restores the window.
		/// </summary>
		public static void EnableMinimizeToTray(Window window, ContextMenuStrip menu)
		{
			var notifyIcon = new NotifyIcon
			{
				Icon = SystemIcons.Application,
				Text = window.Title,
				ContextMenuStrip = menu
			};

			window.StateChanged += (sender, e) =>
			{
				if (window.WindowState == WindowState.Minimized)
				{
					window.Hide();
					notifyIcon.Visible = true;
				}
			};

			notifyIcon.MouseClick += (sender, e) =>
			{
				if (e.Button != MouseButtons.Left)
					return;
				window.Show();
				window.WindowState = WindowState.Normal;
				window.Activate();
				notifyIcon.Visible = false;
			};

			window.Closed += (sender, e) => notifyIcon.Dispose();
		}
	}
}
