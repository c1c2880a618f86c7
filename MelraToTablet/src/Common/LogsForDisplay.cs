using System.Collections.ObjectModel;
using System.Windows.Threading;
using log4net.Appender;
using log4net.Core;

namespace MelraTo.Common
{
	/// <summary>
	/// A log4net appender that is also the list the log view shows: each event becomes one line,
	/// added on the thread that created this object (the window's).
	/// </summary>
	public class LogsForDisplay : ObservableCollection<string>, IAppender
	{
		private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

		public string Name { get; set; } = nameof(LogsForDisplay);

		public void DoAppend(LoggingEvent loggingEvent)
		{
			var line = $"{loggingEvent.TimeStamp:HH:mm:ss} {loggingEvent.Level} {loggingEvent.RenderedMessage}";
			_dispatcher.BeginInvoke(new System.Action(() => Add(line)));
		}

		public void Close()
		{
		}
	}
}
