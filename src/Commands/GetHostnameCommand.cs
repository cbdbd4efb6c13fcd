/*
 * Resolves a host's address to its DNS name and writes the result to the host's Hostname property.
 * It sets "Resolving..." first and "Error" on any exception. Each property change and log call
 * goes through the dispatcher's synchronous Invoke, so GetHostnameAsync can run off the UI thread.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Threading;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Commands
{
    public class GetHostnameCommand
    {
        private readonly Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        public GetHostnameCommand(Host host, Action<string, string, string> logAction, Dispatcher dispatcher)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Hostname");
        }

        public async Task GetHostnameAsync()
        {
            _dispatcher.Invoke(() =>
            {
                _host.Hostname = "Resolving...";
                Log($"Resolving hostname for {_host.HostAddress}...");
            });

            try
            {
                // For an IP address this is a reverse lookup and for a name a forward lookup;
                // HostName holds the resolved name either way.
                var hostEntry = await Dns.GetHostEntryAsync(_host.HostAddress);
                _dispatcher.Invoke(() =>
                {
                    _host.Hostname = hostEntry.HostName;
                    Log($"Hostname for {_host.HostAddress} is {hostEntry.HostName}");
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    _host.Hostname = "Error";
                    Log($"Error getting hostname for {_host.HostAddress}: {ex.Message}");
                });
            }
        }
    }
}
