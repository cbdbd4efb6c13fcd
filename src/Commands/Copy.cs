using System.IO;
using System.Windows.Threading;
using RemoteSysManager.Utils;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Commands
{
    /// <summary>
    /// Copies a command's file, or the folder that holds it, to the command's working directory on
    /// a host's administrative share, under the host's credentials when it has them.
    /// </summary>
    public class Copy
    {
        private readonly Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;
        private readonly Command _command;
        private readonly bool _isPasswordEncrypted;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        public Host Host => _host;

        public Copy(Host host, Action<string, string, string> logAction, Dispatcher dispatcher, Command command, bool isPasswordEncrypted)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
            _command = command;
            _isPasswordEncrypted = isPasswordEncrypted;
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, _command.Name);
        }

        /// <summary>
        /// Stops the copy between files and takes the host out of the deployment queue.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
            ((MainWindow)System.Windows.Application.Current.MainWindow).LeaveDeploymentQueue(_host);
        }

        public async Task ExecuteCopyAsync()
        {
            // The same public-address rule as DeploymentCommand.
            if (Functions.IsPublicIPAddress(_host.HostAddress) && MainWindow.Instance != null && !MainWindow.Instance.executeActionsOnPublicAddresses)
            {
                _host.CommandOutput = "Public IP address";
                Log("Host is a public IP address. Copy not supported.");
                return;
            }

            // "C:\Temp" becomes "\\host\C$\Temp"; the copied file or folder goes inside it.
            string[] pathParts = _command.DeploymentWorkingDirectory.Split(':', 2);
            string remoteFolder = $@"\\{_host.HostAddress}\{pathParts[0]}$\{pathParts[1].TrimStart('\\')}";
            string sourcePath = _command.CopyDeploymentFolder ? Path.GetDirectoryName(_command.DeploymentFilePath)! : _command.DeploymentFilePath;
            string destinationPath = Path.Combine(remoteFolder, Path.GetFileName(sourcePath));

            Log($"Copying {sourcePath} to {remoteFolder}");
            // DeploymentCommand's copy brings the impersonation and the cancellation with it.
            using DeploymentCommand copier = new DeploymentCommand(_host, _logAction, _dispatcher, null!, _command.Name, _command.DeploymentFilePath, "", _command.CopyDeploymentFolder, true, false, _command.DeploymentWorkingDirectory, _isPasswordEncrypted, 0);
            bool copied = await copier.CopyItemsAsync(sourcePath, destinationPath, _command.CopyDeploymentFolder, _cancellationTokenSource.Token);

            _host.CommandOutput = copied ? "Copy completed" : _cancellationTokenSource.IsCancellationRequested ? "Copy cancelled." : "Copy failed";
            Log(_host.CommandOutput);
        }
    }
}
