/*
 * Checks whether a TCP connection to a given port on the host succeeds and reports "port/open" or
 * "port/closed", with a green or red style registered under "Port Test". The port text is
 * validated before any connection is tried, and an invalid value ends the method with only a
 * message.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Media;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    internal class PortTest
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        public PortTest(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Port test");
        }

        public async Task ExecutePortTestAsync(string port)
        {
            var commandStyle = new MainWindow.CommandStyle();
            _host.CommandStyles["Port Test"] = commandStyle;

            _dispatcher.Invoke(() =>
            {
                commandStyle.FontColor = Brushes.Black;

                _host.NotifyPropertyChanged(nameof(_host.CommandStyles));
                _host.PortTest = "Testing port...";
            });

            // Non-numeric text and numbers outside IPEndPoint's 0 to 65535 range are rejected, so
            // "80" passes while "http" and "70000" stop here.
            if (!int.TryParse(port, out int portNumber) || portNumber < IPEndPoint.MinPort || portNumber > IPEndPoint.MaxPort)
            {
                _dispatcher.Invoke(() =>
                {
                    _host.PortTest = "Invalid port number";
                });
                Log("Invalid port number, cannot test on " + _host.HostAddress);
                return;
            }

            using (TcpClient client = new TcpClient())
            {
                try
                {
                    Log($"Start testing port {portNumber} on {_host.HostAddress}");
                    await client.ConnectAsync(_host.HostAddress, portNumber);

                    if (client.Connected)
                    {
                        commandStyle.FontColor = Brushes.Green;

                        _dispatcher.Invoke(() =>
                        {
                            _host.PortTest = $"{portNumber}/open";
                        });

                        Log($"Port {portNumber} is open on {_host.HostAddress}");
                    }
                }
                catch (SocketException ex)
                {
                    // Only socket errors, such as a refused connection or an unresolvable name,
                    // count as closed; any other exception leaves this method after the finally
                    // block runs.
                    commandStyle.FontColor = Brushes.Red;

                    _dispatcher.Invoke(() =>
                    {
                        _host.PortTest = $"{portNumber}/closed";
                    });

                    Log($"Port {portNumber} is closed on {_host.HostAddress}. Error: {ex.Message}");
                }
                finally
                {
                    // The style change is announced in every outcome, and Close releases the
                    // socket before the using block disposes the client.
                    _host.NotifyPropertyChanged(nameof(_host.CommandStyles));
                    client.Close();
                }
            }
        }
    }
}
