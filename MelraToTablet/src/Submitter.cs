using System;
using MelraToTablet.BoomerangService;

namespace MelraToTablet
{
	/// <summary>
	/// Sends a crash report through the crash-report service when the program meets an unhandled
	/// exception. The service's endpoint comes from app.config.
	/// </summary>
	public class Submitter
	{
		static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Submitter));

		public Submitter()
		{
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => Submit(e.ExceptionObject.ToString());
		}

		public ErrorCodes Submit(string report)
		{
			try
			{
				using (var client = new ServiceSoapClient())
				{
					return client.SubmitBoomFile(report);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Exception submitting the crash report", ex);
				return ErrorCodes.Failure;
			}
		}
	}
}
