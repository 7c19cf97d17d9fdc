using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// Picked up by installutil through RunInstaller; the service name given here is what service
/// control commands must use.
/// </summary>
[RunInstaller(true)]
public sealed class ProjectInstaller : Installer
{
    public ProjectInstaller()
    {
        var spi = new ServiceProcessInstaller();
        var si = new ServiceInstaller();

        // Runs under LocalSystem, so the database connection string must work for that account
        // when it uses integrated security.
        spi.Account = ServiceAccount.LocalSystem;
        si.ServiceName = "ONE_event_sync";
        si.DisplayName = "ONE Event Sync";
        si.Description = "The ONE Event Sync Service";

        // Automatic start means syncing resumes after a reboot without anyone logging in.
        si.StartType = ServiceStartMode.Automatic;

        Installers.Add(spi);
        Installers.Add(si);
    }
}
