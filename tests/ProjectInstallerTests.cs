/*
 * Checks the installer's settings without installing anything: it builds the installer, takes its
 * single service installer and single process installer, and compares their name, start mode and
 * account with the service's own.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace EasySchoolMailService.Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallsTheServiceUnderItsOwnNameStartingAutomaticallyAsNetworkService()
        {
            var installer = new ProjectInstaller();

            var service = installer.Installers.OfType<ServiceInstaller>().Single();
            var process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            Assert.Equal(new EasySchoolMailService().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.NetworkService, process.Account);
        }
    }
}
