using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace WindowsService
{
  /// <summary>
  /// InstallUtil runs only installers on public classes marked with this attribute set to true.
  /// </summary>
  [RunInstallerAttribute(true)]
  public class WindowsServiceInstaller : Installer
  {
    public WindowsServiceInstaller()
      {
        // Instantiate installers for process and services.
        ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
        ServiceInstaller serviceInstaller = new ServiceInstaller();

        // The services run under the local service account.
        processInstaller.Account = ServiceAccount.LocalService;

        // No user or password needed for the local service account
        processInstaller.Username = null;
        // Username and Password are used only when Account is ServiceAccount.User.
        processInstaller.Password = null;

        // This name is only a label; the ServiceName set below identifies the service to the
        // service controller.
        serviceInstaller.DisplayName = "Dakota VOEvent Broker";
        serviceInstaller.Description = "VOEvent broker that distributes messages to subscribers from publishers and other brokers";

        // The services are started automatically.
        serviceInstaller.StartType = ServiceStartMode.Automatic;

        // Service fails to install if this dependency is missing
        serviceInstaller.ServicesDependedOn = new string[] { "TCP/IP Protocol Driver" };

        // Service Name 
        serviceInstaller.ServiceName = "Dakota VOEvent broker";

        // Add installers to collection. Order is not important.
        Installers.Add(processInstaller);
        Installers.Add(serviceInstaller);

      }
  }
}
