// Stand-in for the CalvaBex virtual printer driver (install/uninstall of the remote-print printer):
// Linux has no such driver, so "installed" is a flag kept for the life of this object, and each change is logged.
namespace CalvaBex.Common
{
    public class PrintingUtility
    {
        private readonly object printerLock = new object();
        private bool installed;

        public bool IsPrinterInstalled()
        {
            lock (printerLock)
            {
                return installed;
            }
        }

        public void InstallUninstallPrinter(bool install, int sessionId)
        {
            lock (printerLock)
            {
                if (installed == install)
                {
                    return;
                }
                installed = install;
            }
            LogWriter.Info("Virtual printer " + (install ? "installed" : "uninstalled") + " for session " + sessionId);
        }

        public void CheckforPrinterInstalled()
        {
            LogWriter.Info("Virtual printer installed: " + IsPrinterInstalled());
        }

        public void Dispose()
        {
            InstallUninstallPrinter(false, -1);
        }
    }
}
