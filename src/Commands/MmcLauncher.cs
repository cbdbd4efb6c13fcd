/*
 * Opens one of five Windows management consoles, chosen by a case-insensitive name, pointed at the
 * host through the /computer switch. The launch is synchronous and waits on the dispatcher for its
 * log line; the process is started through the shell and is not tracked after it opens. Host
 * credentials are never passed to the console; they only change the wording of the log line.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    public class MmcLauncher
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;
        private readonly bool _customCredentials;

        private string _mmcName;

        public MmcLauncher(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher, string mmcName)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
            _customCredentials = !string.IsNullOrEmpty(_host.Username) && !string.IsNullOrEmpty(_host.Password);
            _mmcName = mmcName;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, _mmcName + " MMC");
        }

        public void LaunchMmc()
        {
            try
            {
                // Public addresses are refused only when the main window exists and its setting
                // forbids actions on them; with no main window instance the console opens anyway.
                if (Utils.Functions.IsPublicIPAddress(_host.HostAddress) && MainWindow.Instance != null && !MainWindow.Instance.executeActionsOnPublicAddresses)
                {
                    _dispatcher.BeginInvoke(() =>
                    {
                        Log("Host address is a public IP address. MMC not allowed on public addresses.");
                    });
                    return;
                }

                string mmcCommand = string.Empty;
                string arguments = string.Empty;

                // Lowercasing lets "Services" and "SERVICES" match; the original casing is still
                // used in the log label.
                switch (_mmcName.ToLower())
                {
                    case "services":
                        mmcCommand = "services.msc";
                        break;
                    case "disk":
                        mmcCommand = "diskmgmt.msc";
                        break;
                    case "event":
                        mmcCommand = "eventvwr.msc";
                        break;
                    case "shares":
                        mmcCommand = "fsmgmt.msc";
                        break;
                    case "computer":
                        mmcCommand = "compmgmt.msc";
                        // Only the computer management console gets "/s", so its arguments become
                        // "/s /computer:" plus the address; the others begin with a space before
                        // "/computer:".
                        arguments = "/s";
                        break;
                    // An unrecognised name writes to the console and returns, so no entry reaches
                    // the application's log.
                    default:
                        Console.WriteLine("MMC non specificata o non riconosciuta.");
                        return;
                }

                if (!string.IsNullOrEmpty(_host.HostAddress))
                {
                    arguments += " /computer:" + _host.HostAddress;
                }

                // Start process in background without blocking the application
                var psi = new ProcessStartInfo
                {
                    FileName = mmcCommand,
                    Arguments = arguments,
                    UseShellExecute = true
                };

                using var process = Process.Start(psi);

                // Invoke waits for the UI thread to write the log entry before LaunchMmc returns.
                _dispatcher.Invoke(() =>
                {
                    var logMessage = "Opened MMC";
                    if (_customCredentials)
                    {
                        logMessage += ", custom credentials are not used here.";
                    }
                    Log(logMessage);
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    Log("Failed to open mmc: " + ex.Message);
                });
            }
        }
    }
}
