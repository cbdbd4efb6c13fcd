/*
 * Pings a host once a second until stopped, showing a running count, the reply status and
 * round-trip time, and colouring the text through a style shared with the view. StartPing cancels
 * any earlier loop, resets the counter, registers a fresh style under "Ping Reply" and starts the
 * loop on a pool thread; StopPing cancels it. Each loop holds its own token, so after a restart an
 * old loop ends at its next check.
 */
using System.Net.NetworkInformation;
using System.Windows.Media;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    public class PingCommand
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Replaced on every start; a loop compares its own token with this field's current token
        /// to tell whether it is still the active one.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private int _pingCount = 0;

        public PingCommand(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Ping");
        }

        public void StartPing()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            Log("Started ping");

            var commandStyle = new MainWindow.CommandStyle();
            // A new style object replaces the previous one, so an old loop still finishing writes
            // colours to a style the view no longer reads.
            _host.CommandStyles["Ping Reply"] = commandStyle;
            _pingCount = 0;

            _dispatcher.Invoke(() =>
            {
                commandStyle.FontColor = Brushes.Black;

                _host.NotifyPropertyChanged(nameof(_host.CommandStyles));
                _host.PingReply = "Pinging...";
            });

            // The returned task is discarded; cancelling during the one-second delay ends it with
            // a cancellation exception thrown from Task.Delay.
            _ = Task.Run(async () => await StartPingAsync(_cancellationTokenSource.Token, commandStyle), _cancellationTokenSource.Token);
        }

        private async Task StartPingAsync(CancellationToken cancellationToken, MainWindow.CommandStyle commandStyle)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(_host.HostAddress);

                    // Any status other than Success, such as TimedOut, colours the text dark red
                    // while the loop carries on.
                    if (reply.Status == IPStatus.Success)
                    {
                        commandStyle.FontColor = Brushes.Green;
                    }
                    else
                    {
                        commandStyle.FontColor = Brushes.DarkRed;
                    }

                    _dispatcher.Invoke(() =>
                    {
                        // The counter is advanced on the UI thread together with the text; on the
                        // third round with a 3 ms reply it reads "Count: 3 - Status: Success -
                        // Time: 3 ms".
                        _pingCount++;
                        _host.PingReply = $"Count: {_pingCount} - Status: {reply.Status} - Time: {reply.RoundtripTime} ms";
                    });
                }
                catch (Exception ex)
                {
                    commandStyle.FontColor = Brushes.DarkRed;

                    _dispatcher.Invoke(() =>
                    {
                        _host.PingReply = "Error: " + ex.Message;
                        Log("Error during ping: " + ex.Message);
                    });

                    // An exception ends the loop for good; a failed reply status only turns the
                    // text red and keeps pinging. A loop that a restart replaced leaves the new
                    // one running.
                    if (_cancellationTokenSource?.Token == cancellationToken)
                    {
                        _host.PingGuid = null;
                        _cancellationTokenSource.Cancel();
                    }
                    break;
                }
                finally
                {
                    // Runs after both success and error, so the view re-reads the colour set in
                    // either branch.
                    _host.NotifyPropertyChanged(nameof(_host.CommandStyles));
                }

                await Task.Delay(1000, cancellationToken);
            }
        }

        public void StopPing()
        {
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
                Log("Stopped ping");
            }
        }
    }
}
