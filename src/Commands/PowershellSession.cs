/*
 * Opens a visible interactive PowerShell console that enters a remote session on the host,
 * optionally with the host's stored credentials. The constructor decrypts the password once;
 * StartSession builds a script, passes it Base64-encoded through -EncodedCommand, and hands the
 * password over separately in an environment variable. Host address and account name are embedded
 * as escaped single-quoted literals. The console is not tracked once started; only success or
 * failure to launch is logged.
 */
using System.Diagnostics;
using System.Management.Automation.Language;
using System.Text;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
    public class PowershellSession
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;
        private readonly bool _isPasswordEncrypted;
        private readonly string? _password;
        private readonly bool _customCredentials;
        /// <summary>
        /// Names the environment variable that carries the password into the child process; the
        /// script reads it and then removes it.
        /// </summary>
        private const string PasswordVariable = "RemoteSysManagerSessionPassword";

        public PowershellSession(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher, bool isPasswordEncrypted)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
            _isPasswordEncrypted = isPasswordEncrypted;
            _password = _isPasswordEncrypted && _host.Password != string.Empty ? CredentialManager.DecryptPassword(_host.Password) : _host.Password;
            // Decided from the stored password, not the decrypted one, so an encrypted value
            // counts as present.
            _customCredentials = !string.IsNullOrEmpty(_host.Username) && !string.IsNullOrEmpty(_host.Password);
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, "Powershell session");
        }

        /// <summary>
        /// Wraps a value as a single-quoted PowerShell literal with embedded quotes escaped, so
        /// addresses and user names cannot break the command.
        /// </summary>
        private static string QuoteForPowershell(string? value)
        {
            // For example a'b becomes 'a''b', which PowerShell reads back as a'b; null becomes ''.
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        public void StartSession()
        {
            var command = $"Enter-PsSession {QuoteForPowershell(_host.HostAddress)}";
            if (_customCredentials)
            {
                // The security module is imported by full path so ConvertTo-SecureString is
                // available even with -NoProfile.
                // System32 holds it on 32-bit and 64-bit Windows alike.
                var securityModule = @"C:\Windows\System32\WindowsPowerShell\v1.0\Modules\Microsoft.PowerShell.Security\Microsoft.PowerShell.Security.psd1";

                // The password reaches the new process in its environment (below), not in its
                // command line, and is removed from there once converted to a secure string.
                command = $"Import-Module -Name \"{securityModule}\"; " +
                    $"$password = ConvertTo-SecureString $env:{PasswordVariable} -AsPlainText -Force; Remove-Item Env:{PasswordVariable}; " +
                    $"$credential = New-Object System.Management.Automation.PSCredential ({QuoteForPowershell(_host.Domain + "\\" + _host.Username)}, $password); " +
                    $"Enter-PsSession -ComputerName {QuoteForPowershell(_host.HostAddress)} -Credential $credential";
            }

            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting; -NoExit keeps the console open after the
            // session command.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NoExit -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)),
                CreateNoWindow = false
            };
            if (_customCredentials)
            {
                // Setting Environment starts from a copy of this process's variables, so only the
                // child receives the password.
                psi.Environment[PasswordVariable] = _password;
            }

            try
            {
                using var process = new Process
                {
                    StartInfo = psi
                };
                // Disposing the Process object afterwards releases only its handle; the console
                // keeps running.
                process.Start();

                _dispatcher.Invoke(() =>
                {
                    var logMessage = $"Started PowerShell session";
                    if (_customCredentials)
                    {
                        logMessage += " as " + _host.Domain + "\\" + _host.Username;
                    }
                    Log(logMessage);
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    Log("Failed to start PowerShell session: " + ex.Message);
                });
            }
        }
    }
}
