/*
 * Deploys one installer or script file to a single Windows host and runs it there.
 * ExecuteDeploymentCommandAsync drives the whole path. It turns away public addresses and hosts
 * that do not answer on TCP 445. It then creates the working folder through the drive's
 * administrative share and copies the file, or its whole folder, into a uniquely named subfolder.
 * It runs the file through Invoke-Command from a local PowerShell runspace, formats the output and
 * deletes the subfolder. The runspace and PowerShell instance are opened in the constructor,
 * shared by every step and released by Dispose. Cancel stops a copy in progress through the shared
 * token.
 */
using RemoteSysManager.Utils;
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows;
using System.Text;
using System.Net.Sockets;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Commands
{
    public class DeploymentCommand : IDisposable
    {
        private readonly Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;
        private readonly RichTextBox _commandOutputRichTextBox;
        private readonly string _commandName;
        private readonly string _filePath;
        private readonly string _deploymentParameters;
        private readonly bool _copyDeploymentFolder;
        private readonly bool _leaveDeploymentFolder;
        private readonly bool _retrieveDeploymentConsoleOutput;
        private readonly string _deploymentWorkingDirectory;
        /// <summary>
        /// True only when the host has both a user name and a password. It moves folder creation,
        /// copying and deletion under impersonation and adds a credential to the remote call.
        /// </summary>
        private readonly bool _customCredentials;
        /// <summary>
        /// Holds the password in usable form. The constructor decrypts it once when the encrypted
        /// flag is set.
        /// </summary>
        private readonly string _password;
        /// <summary>
        /// Only the copy and the check right after it observe this token, so cancelling has no
        /// effect once the remote script has started.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly bool _isPasswordEncrypted;
        private readonly int _deploymentDelay;       
        /// <summary>
        /// One local runspace and PowerShell instance serve every script this command runs, so
        /// runspace variables such as $credential persist between invocations.
        /// </summary>
        private readonly Runspace _runspace;
        private readonly PowerShell _ps;
        /// <summary>
        /// Every RTF block starts with this header. Its length is the point where
        /// UpdateCommandOutputRtf inserts the host heading.
        /// </summary>
        private const string RtfHeader = @"{\rtf1\ansi";
        public Host Host => _host;
        

        public DeploymentCommand(Host host, Action<string, string, string> logAction, Dispatcher dispatcher, RichTextBox commandOutputRichTextBox, string commandName, string filePath, string deploymentParameters, bool copyDeploymentFolder, bool leaveDeploymentFolder, bool retrieveDeploymentConsoleOutput, string deploymentWorkingDirectory, bool isPasswordEncrypted, int deploymentDelay)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
            _commandOutputRichTextBox = commandOutputRichTextBox;
            _commandName = commandName;
            _filePath = filePath;
            _deploymentParameters = deploymentParameters;
            _copyDeploymentFolder = copyDeploymentFolder;
            _leaveDeploymentFolder = leaveDeploymentFolder;
            _retrieveDeploymentConsoleOutput = retrieveDeploymentConsoleOutput;
            _deploymentWorkingDirectory = deploymentWorkingDirectory;
            _customCredentials = !string.IsNullOrEmpty(_host.Username) && !string.IsNullOrEmpty(_host.Password);
            _isPasswordEncrypted = isPasswordEncrypted;
            _password = _isPasswordEncrypted && _host.Password != string.Empty ? CredentialManager.DecryptPassword(_host.Password) : _host.Password;
            _cancellationTokenSource = new CancellationTokenSource();
            _deploymentDelay = deploymentDelay;
            // The runspace is opened here rather than per call, so each instance holds an open
            // runspace until Dispose.
            _runspace = RunspaceFactory.CreateRunspace();
            _runspace.Open();
            _ps = PowerShell.Create();
            _ps.Runspace = _runspace;
        }

        /// <summary>
        /// Tags every message with the host address and command name for the shared log callback.
        /// </summary>
        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, _commandName);
        }

        /// <summary>
        /// Closes the command's runspace once its work is done.
        /// </summary>
        public void Dispose()
        {
            _ps.Dispose();
            _runspace.Dispose();
        }

        /// <summary>
        /// Signals the copy's token and removes the host from the main window's deployment queue,
        /// locking on the queue object itself.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            lock (mainWindow.DeploymentQueue)
            {
                mainWindow.DeploymentQueue.Remove(_host);
            }
        }

        /// <summary>
        /// Turns the working directory into an administrative-share UNC path on the host and
        /// creates the folder if it is absent. Returns that path, the sentinel "Trusted hosts
        /// error", or an empty string on any exception.
        /// </summary>
        private string CheckRemotePath(string hostAddress)
        {
            try
            {
                // Example: "C:\Temp" splits into "C" and "\Temp", giving \\host\C$\Temp\. A value
                // with no colon has no second part, so pathParts[1] throws and the catch returns
                // an empty string.
                string[] pathParts = _deploymentWorkingDirectory.Split(new[] { ':' }, 2);
                string driveLetter = pathParts[0];
                string uncPath = pathParts[1].TrimStart('\\');

                if (!uncPath.EndsWith("\\"))
                {
                    uncPath += "\\";
                }

                if (string.IsNullOrEmpty(uncPath))
                {
                    uncPath = "\\";
                }

                string path = $@"\\{hostAddress}\{driveLetter}$\{uncPath}";

                // With custom credentials, the host is checked against the client's WinRM
                // TrustedHosts list, read through the local runspace, before the folder is
                // created.
                if (_customCredentials)
                {
                    _ps.Commands.Clear();
                    string computerName = _host.HostAddress;

                    var getTrustedHostsScript = "Get-Item -Path WSMan:\\localhost\\Client\\TrustedHosts | Select-Object -ExpandProperty Value";
                    _ps.AddScript(getTrustedHostsScript);
                    var trustedHostsResult = _ps.Invoke();
                    _ps.Commands.Clear();
                    // An empty result gives an empty string. A result with no base object gives
                    // null, which skips both checks below.
                    string trustedHosts = trustedHostsResult.Count > 0 ? trustedHostsResult[0]?.BaseObject?.ToString() : string.Empty;

                    if (Functions.IsRunningAsAdmin())
                    {
                        if (trustedHosts != null)
                        {
                            // Any "*" in the list counts as a wildcard. Otherwise the host must
                            // equal one comma-separated entry exactly. The name is passed in as a
                            // runspace variable, and -Concatenate appends it rather than replacing
                            // the list.
                            if (!trustedHosts.Contains("*") && !trustedHosts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(computerName))
                            {
                                _runspace.SessionStateProxy.SetVariable("trustedHostName", computerName);
                                string script = "Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value $trustedHostName -Concatenate -Force";
                                _ps.AddScript(script);
                                _ps.Invoke();
                                _ps.Commands.Clear();
                            }
                        }
                    }
                    else
                    {
                        // Without administrator rights the TrustedHosts setting cannot be changed
                        // here, so an unlisted host ends the deployment with the sentinel.
                        if (trustedHosts != null)  
                        {
                            if (!trustedHosts.Contains("*") && !trustedHosts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(computerName))
                            {
                                _ps.Commands.Clear();
                                Log($"Error: {_host.HostAddress} is not in the trusted hosts list. Please add the host manually or run the application as administrator.");
                                return "Trusted hosts error";
                            }
                        }
                    }

                    // The share folder is created while impersonating the host's account, so the
                    // remote share sees those credentials rather than the local user's.
                    Impersonation.RunAsUser(_host.Username, _host.Domain, _password, () =>
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    });
                }
                else
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                return path;
            }
            catch (Exception ex)
            {
                Log($"Error creating remote folder: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Returns true on success and false on any failure or cancellation, logging which one
        /// happened. Callers tell cancellation apart by checking the token afterwards.
        /// </summary>
        public async Task<bool> CopyItemsAsync(string sourcePath, string destinationPath, bool isFolder, CancellationToken cancellationToken)
        {
            try
            {
                if (_customCredentials)
                {
                    // With custom credentials, the copy starts inside the impersonation callback.
                    // Its outcome is relayed through this TaskCompletionSource so that fault,
                    // cancellation or result all reach the await below.
                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                    Impersonation.RunAsUser(_host.Username, _host.Domain, _password, () =>
                    {
                        InternalCopyItemsAsync(sourcePath, destinationPath, isFolder, cancellationToken).ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                // A fault is passed on as the task's AggregateException and ends
                                // in the general catch below.
                                tcs.SetException(task.Exception ?? new Exception("Unknown error"));
                            }
                            else if (task.IsCanceled)
                            {
                                // A cancelled copy surfaces from the await as an
                                // OperationCanceledException and takes the cancellation catch.
                                tcs.SetCanceled();
                            }
                            else
                            {
                                tcs.SetResult(task.Result);
                            }
                        });
                    });
                    return await tcs.Task;
                }
                else
                {
                    return await InternalCopyItemsAsync(sourcePath, destinationPath, isFolder, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                Log("Copy operation cancelled");
                return false;
            }
            catch (Exception ex)
            {
                Log($"Error copying items: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Mirrors a directory tree by creating every subfolder first and then copying each file.
        /// If isFolder is false, or the source is not an existing directory, it copies sourcePath
        /// as one file. The token is checked before each folder and each file.
        /// </summary>
        private async Task<bool> InternalCopyItemsAsync(string sourcePath, string destinationPath, bool isFolder, CancellationToken cancellationToken)
        {
            if (isFolder && Directory.Exists(sourcePath))
            {
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Destination paths come from swapping the source prefix. With source D:\Pkg
                    // and destination E:\Out, D:\Pkg\sub\a.txt becomes E:\Out\sub\a.txt.
                    string newDirPath = dirPath.Replace(sourcePath, destinationPath);
                    Directory.CreateDirectory(newDirPath);
                }

                foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string newFilePath = filePath.Replace(sourcePath, destinationPath);
                    await CopyFileAsync(filePath, newFilePath, cancellationToken);
                }
            }
            else
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Single-file mode creates the file's parent folder, which for a deployment is the
                // new uniquely named subfolder.
                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }
                await CopyFileAsync(sourcePath, destinationPath, cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Streams one file, passing the token through so a cancel can stop it partway.
        /// </summary>
        private async Task CopyFileAsync(string sourceFilePath, string destinationFilePath, CancellationToken cancellationToken)
        {
            using (FileStream sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
            using (FileStream destinationStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                // Uses an 80 KB buffer. FileMode.Create replaces a file already there, so a Copy
                // run again overwrites its target; a deployment still copies into a new folder.
                await sourceStream.CopyToAsync(destinationStream, 81920, cancellationToken);
            }
        }

        /// <summary>
        /// Probes TCP reachability with a 5-second limit; whichever of the connect and the delay
        /// finishes first decides. A refused or failed connect completes without throwing here and
        /// leaves Connected false, so it also returns false.
        /// </summary>
        private async Task<bool> IsHostReachableAndPortOpenAsync(string host, int port)
        {
            try
            {
                using (var tcpClient = new TcpClient())
                {
                    var connectTask = tcpClient.ConnectAsync(host, port);
                    var timeoutTask = Task.Delay(5000); // 5 seconds timeout

                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                    if (completedTask == timeoutTask)
                    {
                        return false; // Timeout occurred
                    }

                    return tcpClient.Connected; // Port is open if connected successfully
                }
            }
            catch (Exception ex)
            {
                Log($"Error checking host reachability: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs the deployment end to end and reports through _host.CommandOutput and the log. Each
        /// failure it checks ends in a return, not an exception.
        /// </summary>
        public async Task ExecuteDeploymentCommandAsync()
        {
            // Public addresses are refused unless the main window allows actions on them. When
            // MainWindow.Instance is null, this check lets the host through.
            if (Functions.IsPublicIPAddress(_host.HostAddress) && MainWindow.Instance != null && MainWindow.Instance.executeActionsOnPublicAddresses == false) // Check if the host address is a public IP address first
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    _host.CommandOutput = "Public IP address";
                    Log("Host is a public IP address. Deployment not supported.");
                }));
                return;
            }

            // Port 445 is the SMB port that the administrative-share copy below relies on.
            if (!await IsHostReachableAndPortOpenAsync(_host.HostAddress, 445)) // Check if the host is reachable and port is open
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    _host.CommandOutput = "Host unreachable";
                    Log("Host is unreachable.");
                }));
                return;
            }

            string logMessage = $"Started deployment";
            if (_customCredentials) logMessage += $" as {_host.Domain}\\{_host.Username}";
            Log(logMessage);

            // CheckRemotePath reports failure as an empty string or the trusted-hosts sentinel,
            // and both are treated here as a folder failure.
            string remotePath = CheckRemotePath(_host.HostAddress);
            if (string.IsNullOrEmpty(remotePath) || remotePath == "Trusted hosts error")
            {
                _host.CommandOutput = "Failed to create remote folder.";
                Log("Failed to create remote folder.");
                return;
            }

            string fileExtension = Path.GetExtension(_filePath).Trim().ToLower();
            string fileName = Path.GetFileName(_filePath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_filePath);

            // The subfolder name joins the file name without extension, the first 8 hex characters
            // of a new GUID and a 17-digit timestamp. For setup.exe that gives setup-<guid
            // part>-<timestamp>, which keeps each run's folder apart.
            string random = Guid.NewGuid().ToString().Substring(0, 8); // Random 8 unique alphanumeric characters
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff"); // Millisecond precision
            string destinationFolder = $"{fileNameWithoutExtension}-{random}-{timestamp}\\";
            // Two paths name the same folder. destinationFolderPath is the UNC form used to copy
            // and delete, and remoteFolderPath is the host's local form used by the remote script.
            // With working directory C:\Temp they are \\host\C$\Temp\name\ and C:\Temp\name.
            string destinationFolderPath = remotePath + destinationFolder;
            string remoteFolderPath = Path.Combine(_deploymentWorkingDirectory, $"{fileNameWithoutExtension}-{random}-{timestamp}");
            // When the folder is copied, the whole directory holding the file is sent; otherwise
            // only the file goes to destinationFolderPath\fileName. A null directory name skips
            // the copy, and execution still follows.
            string sourcePath = _copyDeploymentFolder ? Path.GetDirectoryName(_filePath) : _filePath;
            string destinationPath = _copyDeploymentFolder ? destinationFolderPath : Path.Combine(destinationFolderPath, fileName);

            try
            {
                if (sourcePath != null && !await CopyItemsAsync(sourcePath, destinationPath, _copyDeploymentFolder, _cancellationTokenSource.Token))
                {
                    // A stopped copy is reported by the cancellation catch below, not as a failure.
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    _host.CommandOutput = "Failed to copy files to remote host.";
                    Log("Failed to copy files to remote host.");
                    return;
                }

                string remoteFilePath = Path.Combine(remoteFolderPath, fileName);
                string commandOutput = await ExecuteRemoteCommand(remoteFilePath, remoteFolderPath, fileName, fileExtension);

                // An unsupported extension runs nothing, and the copied folder is deleted as after
                // a run.
                if (commandOutput.StartsWith("Unsupported file type"))
                {
                    _host.CommandOutput = commandOutput;
                    Log(commandOutput);

                    if (!_leaveDeploymentFolder)
                    {
                        DeleteRemoteFolder(destinationFolderPath);
                    }
                }
                else
                {
                    // Real console output is rendered by UpdateCommandOutputRtf on the dispatcher
                    // thread because it touches the RichTextBox. The no-output placeholder only
                    // has its whitespace collapsed.
                    if (_retrieveDeploymentConsoleOutput)
                    {
                        if (commandOutput != "No output from remote execution.")
                        {
                            _dispatcher.Invoke(() =>
                            {
                                UpdateCommandOutputRtf(commandOutput, fileName, remoteFolderPath, fileExtension);
                            });
                        }
                        else
                        {
                            string formattedOutput = commandOutput.Replace(remoteFolderPath, "");
                            _host.CommandOutput = Regex.Replace(formattedOutput, @"\s+", " ").Trim();
                        }
                    }
                    else
                    {
                        // Without console retrieval, the status gains only an msiexec exit code,
                        // which comes back as "Exit code: N".
                        _host.CommandOutput = "Deployment completed";
                        if (commandOutput.Contains("Exit code"))
                        {
                            _host.CommandOutput += ". " + commandOutput;
                        }
                    }

                    // Cleanup uses the UNC path and runs whatever the remote call returned, a
                    // timeout message included.
                    if (!_leaveDeploymentFolder)
                    {
                        DeleteRemoteFolder(destinationFolderPath);
                    }

                    Log("Deployment completed");
                }
            }
            catch (OperationCanceledException)
            {
                _host.CommandOutput = "Deployment cancelled.";
                Log("Deployment cancelled.");
            }
        }

        /// <summary>
        /// Builds one Invoke-Command script for the file type and runs it through the shared
        /// PowerShell instance with a 15-minute limit. It flattens the results, error stream and
        /// warning stream into one string. Unsupported types, timeouts and empty output each return
        /// a fixed string.
        /// </summary>
        private async Task<string> ExecuteRemoteCommand(string filePath, string remoteFolderPath, string fileName, string fileExtension)
        {
            string commandToRun = DetermineCommand(fileName, fileExtension);

            if (commandToRun.StartsWith("Unsupported file type"))
            {
                return commandToRun;
            }

            // The command with parameters appended feeds the log line and the generic branch; the
            // .msi and .ps1 scripts insert _deploymentParameters themselves.
            if (!string.IsNullOrEmpty(_deploymentParameters))
            {
                commandToRun += " " + _deploymentParameters;
            }
            string logMessage = $"Executing deployment: {commandToRun}";
            if (_deploymentDelay > 0) logMessage += $" with a delay of {_deploymentDelay} seconds";
            Log(logMessage);

            string outputPath = Path.Combine(remoteFolderPath, "output.txt");
            string errorPath = Path.Combine(remoteFolderPath, "error.txt");
            string script;

            // The target name reaches the script as the runspace variable $deployComputer, not as
            // text spliced into the script.
            _runspace.SessionStateProxy.SetVariable("deployComputer", _host.HostAddress);

            // The .msi script waits for msiexec and returns its exit code as the only result. The
            // .ps1 script changes to the run folder, bypasses execution policy for that process
            // and waits _deploymentDelay seconds. It then sends all output streams to output.txt
            // and returns the file as one string. No other type uses the delay.
            if (fileExtension == ".msi")
                script = $"Invoke-Command -ComputerName $deployComputer -ScriptBlock {{ $process = Start-Process -FilePath 'msiexec.exe' -ArgumentList '/i \"{filePath}\" {_deploymentParameters}' -Wait -PassThru; return $process.ExitCode; }}";
            else if (fileExtension == ".ps1")
                script = $"Invoke-Command -ComputerName $deployComputer -ScriptBlock {{ cd \"{Path.GetDirectoryName(filePath)}\"; Set-ExecutionPolicy Bypass -Scope Process; Start-Sleep -Second {_deploymentDelay}; & \".\\{fileName}\" {_deploymentParameters} *> '{outputPath}'; Get-Content '{outputPath}' -Encoding UTF8 | Out-String; Remove-Item '{outputPath}' }}";
            else
            {
                // For .bat, .cmd and .exe, the folder is inserted before the file name.
                // Start-Process -FilePath 'setup.exe' becomes Start-Process -FilePath
                // 'C:\Temp\name\setup.exe', with parameters still after it. Standard output and
                // error go to files in the run folder, are read back and then deleted.
                commandToRun = commandToRun.Insert(commandToRun.IndexOf(fileName), Path.GetDirectoryName(filePath) + "\\");
                script = $"Invoke-Command -ComputerName $deployComputer -ScriptBlock {{ cd \"{Path.GetDirectoryName(filePath)}\"; {commandToRun} -NoNewWindow -Wait -RedirectStandardOutput '{outputPath}' -RedirectStandardError '{errorPath}'; Get-Content '{outputPath}' -Encoding UTF8; Get-Content '{errorPath}' -Encoding UTF8; Remove-Item '{outputPath}'; Remove-Item '{errorPath}' }}";
            }

            if (_customCredentials)
            {
                // The password is handed over as a runspace variable, turned into a SecureString
                // and then removed. The resulting $credential stays in the runspace for the
                // script's -Credential argument.
                _runspace.SessionStateProxy.SetVariable("deployPassword", _password);
                _runspace.SessionStateProxy.SetVariable("deployUser", $"{_host.Domain}\\{_host.Username}");
                string securePasswordScript = "$securePassword = ConvertTo-SecureString $deployPassword -AsPlainText -Force; Remove-Variable deployPassword";
                string credentialScript = "$credential = New-Object System.Management.Automation.PSCredential ($deployUser, $securePassword)";
                _ps.AddScript(securePasswordScript);
                _ps.AddScript(credentialScript);
                _ps.Invoke();
                _ps.Commands.Clear();
                script += $"-Credential $credential";
            }

            _ps.AddScript(script);
            // Invoke runs on a worker thread so it can be raced against a 15-minute delay.
            var invokeTask = Task.Run(() => _ps.Invoke());

            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(15));
            var completedTask = await Task.WhenAny(invokeTask, timeoutTask);

            if (completedTask == invokeTask)
            {
                StringBuilder outputBuilder = new StringBuilder();

                if (invokeTask.Result.Count > 0)
                {
                    foreach (var item in invokeTask.Result)
                    {
                        outputBuilder.AppendLine(item.ToString());
                    }

                    // For msiexec, the first result is the exit code the script returns, and it
                    // replaces all other output.
                    if (commandToRun.Contains("msiexec") && invokeTask.Result[0] != null)
                    {
                        return "Exit code: " + invokeTask.Result[0].BaseObject.ToString();
                    }
                }

                // Error and warning records on the instance's streams are added after the results,
                // with "Error: " and "Warning: " prefixes.
                if (_ps.Streams.Error.Count > 0)
                {
                    foreach (var error in _ps.Streams.Error)
                    {
                        outputBuilder.AppendLine("Error: " + error?.ToString());
                    }
                }

                if (_ps.Streams.Warning.Count > 0)
                {
                    foreach (var warning in _ps.Streams.Warning)
                    {
                        outputBuilder.AppendLine("Warning: " + warning.Message);
                    }
                }

                // A single empty result leaves only "\r\n" in the builder, which counts as no
                // output just like an empty builder.
                if (outputBuilder.Length == 0 || outputBuilder.ToString() == "\r\n")
                {
                    return "No output from remote execution.";
                }

                return outputBuilder.ToString();
            }
            else if (completedTask == timeoutTask)
            {
                // On timeout the pipeline is stopped so the shared instance does not keep running.
                _ps.Stop();
                return "Command timed out";
            }
            return "No output from remote execution.";
        }

        /// <summary>
        /// Maps a lowercased extension to the base command: Start-Process for .bat, .cmd and .exe,
        /// the bare file name for .ps1 and msiexec /i for .msi. Anything else gets an "Unsupported
        /// file type" message, which callers detect by its prefix.
        /// </summary>
        private string DetermineCommand(string fileName, string fileExtension)
        {
            switch (fileExtension)
            {
                case ".bat":
                case ".cmd":
                case ".exe":
                    return $"Start-Process -FilePath '{fileName}'";
                case ".ps1":
                    return fileName;
                case ".msi":
                    return $"msiexec.exe /i \"{fileName}\"";
                default:
                    return $"Unsupported file type: {fileExtension}";
            }
        }

        /// <summary>
        /// Recursively deletes the run folder through its UNC path, under the host's credentials
        /// when they are set. Failures are logged and not rethrown, so a leftover folder does not
        /// fail the deployment.
        /// </summary>
        private void DeleteRemoteFolder(string folderPath)
        {
            Log($"Execution completed. Deleting remote folder.");
            try
            {
                if (_customCredentials)
                {
                    Impersonation.RunAsUser(_host.Username, _host.Domain, _password, () =>
                    {
                        Directory.Delete(folderPath, true);
                        Log($"Deleted remote folder");
                    });
                }
                else
                {
                    Directory.Delete(folderPath, true);
                    Log($"Deleted remote folder");
                }
            }
            catch (Exception ex)
            {
                Log($"Error deleting remote folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Renders console output as an RTF block: bold file name, italic local time and one
        /// paragraph per line. The block is appended to the host's CommandOutputTab, condensed into
        /// a one-line CommandOutput and loaded at the end of the shared RichTextBox. It touches WPF
        /// objects, so it runs on the dispatcher thread.
        /// </summary>
        private void UpdateCommandOutputRtf(string output, string fileName, string remoteFolderPath, string fileExtension)
        {
            output = TrimLeadingEmptyLines(output);

            StringBuilder rtfBuilder = new StringBuilder();
            rtfBuilder.Append(RtfHeader);
            rtfBuilder.Append(@"\b\f0 " + EscapeRtf(fileName) + @"\b0\par ");
            rtfBuilder.Append(@"\i " + EscapeRtf(DateTime.Now.ToString()) + @"\i0\par ");

            foreach (var line in output.Split(new[] { "\n" }, StringSplitOptions.None))
            {
                // For .bat output, the remote folder prefix is removed from echoed prompts;
                // EscapeRtf then escapes the backslashes.
                string updatedLine = fileExtension == ".bat" ? line.Replace(remoteFolderPath, "") : line;
                rtfBuilder.Append(EscapeRtf(updatedLine) + @"\par ");
            }
            rtfBuilder.Append(@"\par }");

            // CommandOutputTab receives the block before the host heading is inserted below, so
            // only the shared box shows that heading.
            _host.CommandOutputTab += rtfBuilder.ToString();

            if (fileExtension == ".bat")
            {
                string formattedOutput = output.Replace(remoteFolderPath, "");
                // Runs of whitespace, newlines included, collapse to single spaces, so "A\n  B"
                // becomes "A B".
                _host.CommandOutput = Regex.Replace(formattedOutput, @"\s+", " ").Trim();
            }
            else
            {
                _host.CommandOutput = Regex.Replace(output, @"\s+", " ").Trim();
            }

            var paragraph = _commandOutputRichTextBox.Document.Blocks.FirstBlock as Paragraph;
            if (paragraph != null)
            {
                TextRange textRangeParagraph = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
                string text = textRangeParagraph.Text;
                // The host heading is written only if the first paragraph does not already mention
                // this host, which avoids a duplicate heading for later runs. Headings go inside
                // the group, after the RTF header.
                if (!text.Contains(_host.HostAddress)) {

                      rtfBuilder.Insert(RtfHeader.Length, @"\par" + @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
                }
                else
                {
                    rtfBuilder.Insert(RtfHeader.Length, @"\par ");
                }
            }
            else
            {
                // An empty box, or one whose first block is not a Paragraph, gets the heading
                // without a leading \par.
                rtfBuilder.Insert(RtfHeader.Length, @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
            }
            // An empty range at ContentEnd makes Load append the RTF rather than replace existing
            // text.
            TextRange textRange = new TextRange(_commandOutputRichTextBox.Document.ContentEnd, _commandOutputRichTextBox.Document.ContentEnd);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfBuilder.ToString())))
            {
                textRange.Load(stream, DataFormats.Rtf);
            }
            _commandOutputRichTextBox.ScrollToEnd();
        }

        private string EscapeRtf(string text)
        {
            StringBuilder escapedText = new StringBuilder();
            foreach (char c in text)
            {
                if (c > 127)
                {
                    escapedText.Append("\\u" + Convert.ToInt32(c) + "?");
                }
                else
                {
                    switch (c)
                    {
                        case '\\':
                            escapedText.Append(@"\\");
                            break;
                        case '{':
                            escapedText.Append(@"\{");
                            break;
                        case '}':
                            escapedText.Append(@"\}");
                            break;
                        default:
                            escapedText.Append(c);
                            break;
                    }
                }
            }
            return escapedText.ToString();
        }

        /// <summary>
        /// Splitting on both \r and \n with empty entries removed drops every blank line, not only
        /// leading ones. Only whitespace-only lines at the start are then skipped. Example: "\r\n
        /// \r\nA\r\n\r\nB" becomes "A\nB".
        /// </summary>
        private string TrimLeadingEmptyLines(string output)
        {
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join("\n", lines.SkipWhile(string.IsNullOrWhiteSpace));
        }
    }
}
