/*
 * Launches the Remote Desktop client through the shell with "/v:" followed by the host address,
 * passing no stored credentials, and logs the outcome on the UI thread.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    public class RemoteDesktop
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        public RemoteDesktop(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Remote desktop");
        }

        public void OpenRdpConnection()
        {
            var psi = new ProcessStartInfo
            {
                FileName = "mstsc.exe",
                Arguments = "/v:" + _host.HostAddress,
                UseShellExecute = true
            };

            try
            {
                // The process is not tracked, its handle is released at once; only a failure to
                // launch it is logged.
                Process.Start(psi)?.Dispose();

                // Invoke blocks until the log entry is written; a failure to start mstsc.exe, such
                // as a missing executable, is caught and logged instead.
                _dispatcher.Invoke(() =>
                {
                    Log("Opened RDP connection");
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    Log("Failed to open RDP connection: " + ex.Message);
                });
            }
        }
    }
}
