/*
 * Opens an interactive telnet session to the host on port 23 in a new, visible PowerShell window,
 * then reports success or failure through the shared log action on the dispatcher thread.
 */
using System.Windows.Threading;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RemoteSysManager.Commands
{
    public class Telnet
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        public Telnet(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Telnet");
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles every ASCII or typographic single quote,
        /// which PowerShell also treats as quote marks, so O'Brien becomes 'O''Brien' and null
        /// becomes ''.
        /// </summary>
        private static string QuotePsSingleQuoted(string value)
        {
            return "'" + Regex.Replace(value ?? string.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        public void StartTelnet()
        {
            string command = "telnet " + QuotePsSingleQuoted(_host.HostAddress) + " 23";

            // -NoExit keeps the window open after telnet ends, so its last output stays readable.
            ProcessStartInfo procStartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoExit -Command " + command,
                CreateNoWindow = false
            };

            try
            {
                Process telnetProcess = new Process
                {
                    StartInfo = procStartInfo
                };

                telnetProcess.Start();

                // The log action runs on the dispatcher's thread, whatever thread calls
                // StartTelnet.
                _dispatcher.Invoke(() =>
                {
                    Log("Started telnet session on port 23");
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    Log($"Failed to start telnet session: {ex.Message}");
                });
            }
        }
    }
}
