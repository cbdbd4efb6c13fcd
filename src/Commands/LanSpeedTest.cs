/*
 * Measures upload and download throughput to a host by copying a 10 MB random file to the root of
 * its C$ administrative share and back, timing each copy. The constructor decides once whether the
 * host's user name and password are used, decrypting the password if needed. Every remote file
 * operation then runs either under that account through Impersonation.RunAsUser or under the
 * current one. Status text and log lines are posted to the UI dispatcher, while the file work runs
 * on a pool thread started by ExecuteSpeedTest.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    public class LanSpeedTest
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// True only when both user name and stored password are non-empty; otherwise every remote
        /// copy and delete runs as the current user and the domain is ignored.
        /// </summary>
        private readonly bool _customCredentials;
        private readonly bool _isPasswordEncrypted = false;
        private readonly string? _password;

        public LanSpeedTest(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher, bool isPasswordEncrypted)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;

            _customCredentials = !string.IsNullOrEmpty(_host.Username) && !string.IsNullOrEmpty(_host.Password);
            _isPasswordEncrypted = isPasswordEncrypted;
            // The password is decrypted here, once per instance; an empty stored password is
            // passed through without calling the decryptor.
            _password = _isPasswordEncrypted && _host.Password != string.Empty ? CredentialManager.DecryptPassword(_host.Password) : _host.Password;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Speed test");
        }

        public Task ExecuteSpeedTest()
        {
            // Public addresses are refused outright; the returned task is already complete and the
            // status update is only queued, so it may appear after the caller resumes.
            if (Utils.Functions.IsPublicIPAddress(_host.HostAddress))
            {
                _dispatcher.BeginInvoke(() =>
                {
                    _host.SpeedTest = "Public IP address";
                    Log("Host " + _host.HostAddress + " is a public IP address. Speed test not supported.");
                });

                return Task.CompletedTask;
            }

            // BeginInvoke queues the update without waiting, so the copy below can start before
            // the "Testing..." text appears.
            _dispatcher.BeginInvoke(() =>
            {
                _host.SpeedTest = "Testing...";
                var logMessage = "Starting speed test";
                if (_customCredentials)
                {
                    logMessage += " as " + _host.Domain + "\\" + _host.Username;
                }
                Log(logMessage);
            });

            return Task.Run(async () =>
            {
                // Create a random file
                var random = Guid.NewGuid().ToString().Substring(0, 8);
                // The name joins the host, a millisecond timestamp and eight characters of a new
                // GUID, so repeated or concurrent tests against the same host use different files
                // locally and remotely.
                var fileName = $"testfile-{_host.HostAddress}-{DateTime.Now.ToString("yyyyMMddHHmmssfff")}{random}.dat";
                var localFilePath = Path.Combine(Path.GetTempPath(), fileName);
                var remoteFilePath = $"\\\\{_host.HostAddress}\\C$\\{fileName}";
                int fileSizeMB = 10; // 10 MB

                byte[] data = new byte[fileSizeMB * 1024 * 1024];
                new Random().NextBytes(data);

                try
                {
                    await File.WriteAllBytesAsync(localFilePath, data);

                    // The stopwatch starts after the local file is written, so only the network
                    // copy is timed.
                    var stopwatch = Stopwatch.StartNew();

                    if (_customCredentials)
                    {
                        Impersonation.RunAsUser(_host.Username!, _host.Domain!, _password!, delegate ()
                        {
                            File.Copy(localFilePath, remoteFilePath, true);
                        });
                    }
                    else
                    {
                        File.Copy(localFilePath, remoteFilePath, true);
                    }

                    stopwatch.Stop();
                    var writeTimeMs = stopwatch.ElapsedMilliseconds;
                    // Megabytes per second from the elapsed milliseconds: 10 MB in 2000 ms gives
                    // 10 / 2.0 = 5 MB/s, which the multiplication by 8 below turns into 40 Mbps.
                    var writeSpeed = fileSizeMB / (writeTimeMs / 1000.0);

                    stopwatch.Restart();

                    if (_customCredentials)
                    {
                        Impersonation.RunAsUser(_host.Username!, _host.Domain!, _password!, delegate ()
                        {
                            // The read leg copies into a second local path with a ".copy" suffix,
                            // which the cleanup also removes.
                            File.Copy(remoteFilePath, localFilePath + ".copy", true);
                        });
                    }
                    else
                    {
                        File.Copy(remoteFilePath, localFilePath + ".copy", true);
                    }

                    stopwatch.Stop();
                    var readTimeMs = stopwatch.ElapsedMilliseconds;
                    var readSpeed = fileSizeMB / (readTimeMs / 1000.0);

                    // MB/s times 8 gives megabits per second, with a megabyte counted as 1024 *
                    // 1024 bytes.
                    double writeSpeedMbps = writeSpeed * 8;
                    double readSpeedMbps = readSpeed * 8;

                    _dispatcher.BeginInvoke(() =>
                    {
                        _host.SpeedTest = $"Upload speed: {writeSpeedMbps:F2} Mbps, Download speed: {readSpeedMbps:F2} Mbps";
                        Log("Speed test completed for " + _host.HostAddress);
                    });
                }
                catch (Exception ex)
                {
                    // A failure at any step, from the local write to the read back, lands here; no
                    // speeds are reported and the finally block still removes whatever files were
                    // created.
                    _dispatcher.BeginInvoke(() =>
                    {
                        _host.SpeedTest = "Error during speed test";
                        Log("Error performing speed test for " + _host.HostAddress + ": " + ex.Message);
                    });
                }
                finally
                {
                    // Delete test files
                    try
                    {
                        // Each file is checked before deletion because the failure may have come
                        // before it existed; a cleanup failure is only logged and leaves the
                        // status text as already set.
                        if (File.Exists(localFilePath)) File.Delete(localFilePath);
                        if (File.Exists(localFilePath + ".copy")) File.Delete(localFilePath + ".copy");
                        // The remote file is checked and deleted under the same account that wrote it.
                        if (_customCredentials)
                        {
                            Impersonation.RunAsUser(_host.Username!, _host.Domain!, _password!, delegate ()
                            {
                                if (File.Exists(remoteFilePath)) File.Delete(remoteFilePath);
                            });
                        }
                        else if (File.Exists(remoteFilePath))
                        {
                            File.Delete(remoteFilePath);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        _dispatcher.BeginInvoke(() =>
                        {
                            Log("Cleanup failed for " + _host.HostAddress + ": " + cleanupEx.Message);
                        });
                    }
                }
            });
        }
    }
}
