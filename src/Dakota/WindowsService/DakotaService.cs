using System.ServiceProcess;
using VOEvent;

namespace WindowsService
{
  // The Windows service that runs the broker, under the name WindowsServiceInstaller installs it as
  public class DakotaService : ServiceBase
  {
    public DakotaService()
      {
        // This must match the name under which the service is installed.
        ServiceName = "Dakota VOEvent broker";
      }

    public static void Main()
      {
        ServiceBase.Run(new DakotaService());
      }

    protected override void OnStart(string[] args)
      {
        // Start returns once its threads are running. It throws on a bad or missing setting, which
        // fails the service start.
        Broker.Start();
      }

    protected override void OnStop()
      {
        Broker.Stop();
      }
  }
}
