using System.Windows;

namespace MelraToTablet
{
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			// log4net drops every event until its repository is configured.
			log4net.Config.BasicConfigurator.Configure();
			base.OnStartup(e);
		}
	}
}
