using System.Windows;

namespace ClientDealer {
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            // log4net reads its section of the application configuration file.
            log4net.Config.XmlConfigurator.Configure();
            base.OnStartup(e);
        }
    }
}
