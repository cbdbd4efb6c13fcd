using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using static RemoteSysManager.Utils.Functions;
using static CredentialManager;

namespace RemoteSysManager.Commands
{
    /// <summary>
    /// Runs one command against one host, locally through an in-process PowerShell or remotely
    /// through Invoke-Command, and writes the outcome to a property of the host entry and, for
    /// remote runs, to the output pane.
    /// </summary>
    public class ShellCommand
    {
        private readonly MainWindow.Host _host;
        private readonly Action<string, string, string> _logAction;
        private readonly Dispatcher _dispatcher;
        private readonly string _commandName;
        private readonly string _commandToRun;
        private readonly bool _useCmd;
        private readonly RichTextBox _commandOutputRichTextBox;
        private readonly bool _customCredentials;
        private readonly string _commandWorkingDirectory;
        private readonly bool _isPasswordEncrypted;
        private readonly bool _isEmbedded;
        private readonly bool _isLocal;
        private bool _isLocalWithOutput;
        private PropertyInfo _propertyInfo; // Para rastrear qué propiedad se actualizó
        private const string RtfHeader = @"{\rtf1\ansi";

        public ShellCommand(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher, string commandName, string commandToRun, bool useCmd, RichTextBox commandOutputRichTextBox, bool isPasswordEncrypted, bool isEmbedded, bool isLocal)
        {
            _host = host;
            _logAction = logAction;
            _dispatcher = dispatcher;
            _commandName = commandName;
            _commandToRun = commandToRun;
            _useCmd = useCmd;
            _commandOutputRichTextBox = commandOutputRichTextBox;
            // Credentials are used only when both user name and password are non-blank; a user
            // name alone falls back to the current identity.
            _customCredentials = !string.IsNullOrWhiteSpace(_host.Username) && !string.IsNullOrWhiteSpace(_host.Password);
            _commandWorkingDirectory = @"C:\Windows\Temp\";
            _isPasswordEncrypted = isPasswordEncrypted;
            _isEmbedded = isEmbedded;
            _isLocal = isLocal;

            // Determina la propiedad a actualizar
            string outputPropertyName = "CommandOutput";
            // Only these command names redirect the result to a dedicated host property; every
            // other name writes to CommandOutput.
            if (_commandName == "Mac Address")
            {
                outputPropertyName = "MacAddress";
            }
            else if (_commandName == "Logged Users")
            {
                outputPropertyName = "LoggedUsers";
            }
            else if (_commandName == "Shares visible")
            {
                // Shares visible runs locally but still renders into the pane instead of
                // collapsing into the host property.
                _isLocalWithOutput = true;
            }
            // GetProperty returns null if the host type lacks the property, and every later
            // SetValue would then throw.
            _propertyInfo = _host.GetType().GetProperty(outputPropertyName);
        }

        private void Log(string message)
        {
            _logAction(message, _host.HostAddress, _commandName);
        }

        /// <summary>
        /// Doubling a single quote is how a PowerShell single-quoted literal keeps it, so O'Neil
        /// becomes 'O''Neil' and cannot close the string early.
        /// </summary>
        private static string EscapePsSingleQuoted(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        public async Task ExecuteCommandAsync()
        {
            try
            {
                // With cmd the raw text is prefixed by cmd.exe /c; a null command becomes empty
                // only on the PowerShell path.
                string localCommandToDeploy = !_useCmd ? _commandToRun ?? "" : "cmd.exe /c " + _commandToRun;
                string localCommandToLog = string.Empty;

                // Registrar el comando ejecutado
                if (_isEmbedded)
                {
                    localCommandToLog = "Executing command";
                }
                else
                {
                    localCommandToLog = "Executing command: " + localCommandToDeploy;
                }

                // Si el comando usa credenciales específicas
                if (_customCredentials)
                {
                        // Only the account is appended to the log line; the password never is.
                        localCommandToLog += " as " + _host.Domain + "\\" + _host.Username;
                }

                Log(localCommandToLog ?? ""); // Logging the message

                // Si el host es público, no podemos ejecutar comandos
                if (IsPublicIPAddress(_host.HostAddress) && MainWindow.Instance != null && !MainWindow.Instance.executeActionsOnPublicAddresses)
                {
                    // BeginInvoke queues the report on the UI thread and the return stops before
                    // any connection is attempted.
                    _dispatcher.BeginInvoke(new Action(ReportPublicAddress));
                    return;
                }

                // Si el comando no usa cmd.exe, ajustamos la salida
                if (!_useCmd)
                {
                    // Formatear el output si se usa PowerShell
                    localCommandToDeploy += " | Format-Table -AutoSize | Out-String -Width 2048";

                    // Check if the command is not valid
                    if (_commandToRun.StartsWith("@"))
                    {
                        // This check runs after the formatting pipeline was appended, but it looks
                        // at the unmodified command text.
                        _dispatcher.BeginInvoke(new Action(ReportInvalidCommand));
                        return;
                    }
                }

                // Execute the command if the host is local
                if (_isLocal)
                {
                    // If the command doesn't use cmd.exe, it must be executed in PowerShell
                    if (!_useCmd)
                    {
                        // Initiate the PowerShell instance (for local executions)
                        using (PowerShell ps = PowerShell.Create())
                        {
                            // The local path only runs PowerShell commands; a local cmd command
                            // falls through and produces no output and no property update.
                            ps.AddScript(localCommandToDeploy);

                            // Ejecutar el script
                            PSDataCollection<PSObject> results = await Task.Factory.FromAsync(ps.BeginInvoke(), ps.EndInvoke);

                            // Procesar los resultados
                            _dispatcher.Invoke(() => ProcessCommandResults(results, ps));
                        }
                    }
                }
                else
                {
                    // Create the runspace (for remote executions)
                    using (Runspace runspace = RunspaceFactory.CreateRunspace())
                    {
                        // The runspace is opened before being assigned so the trusted-host query
                        // and credential variables share its session state with the final command.
                        runspace.Open();

                        // Initiate the PowerShell instance (for remote executions)
                        using (PowerShell ps = PowerShell.Create())
                        {
                            // Asignar el runspace
                            ps.Runspace = runspace;

                            // Crear los nombres de archivo temporales y asegurarse de que sean seguros
                            string id = Guid.NewGuid().ToString().Substring(0, 8); // Usar solo los primeros 8 caracteres
                            // Milliseconds plus eight GUID characters keep concurrent runs against
                            // the same host from colliding on temp file names.
                            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff"); // Incluir milisegundos
                            // The command name is part of the name, so spaces and other characters
                            // are stripped next; Mac Address gives MacAddress-output-....
                            string temporalOutputFileName = $"{_commandName}-output-" + id + "-" + timestamp + ".txt";
                            string temporalErrorFileName = $"{_commandName}-error-" + id + "-" + timestamp + ".txt";

                            // Asegurarse de que los nombres de archivo no contengan caracteres inválidos
                            temporalOutputFileName = Regex.Replace(temporalOutputFileName, @"[^\w\.-]", string.Empty);
                            // Allowed characters are word characters, dots and hyphens; all others
                            // are removed rather than replaced.
                            temporalErrorFileName = Regex.Replace(temporalErrorFileName, @"[^\w\.-]", string.Empty);

                            // Definir los paths completos de los archivos
                            string temporalRemoteOutputFilePath = Path.Combine(_commandWorkingDirectory, temporalOutputFileName);
                            string temporalRemoteErrorFilePath = Path.Combine(_commandWorkingDirectory, temporalErrorFileName);

                            // Modificar el comando para proporcionar credenciales si son necesarias
                            string modifiedCommand;

                            if (!_useCmd)
                            {
                                // Here the script block already carries the Format-Table and
                                // Out-String pipeline, so formatting happens on the remote side.
                                modifiedCommand = $"Invoke-Command -ComputerName '{EscapePsSingleQuoted(_host.HostAddress)}' -ScriptBlock {{ {localCommandToDeploy} }}";
                            }
                            else
                            {
                                // Construir el script remoto con salida redirigida a los archivos temporales
                                modifiedCommand = $"Invoke-Command -ComputerName '{EscapePsSingleQuoted(_host.HostAddress)}' -ScriptBlock {{ Start-Process -FilePath 'cmd.exe' -ArgumentList '/c {EscapePsSingleQuoted(localCommandToDeploy)}' -NoNewWindow -Wait -RedirectStandardOutput '{temporalRemoteOutputFilePath}' -RedirectStandardError '{temporalRemoteErrorFilePath}'; Get-Content '{temporalRemoteOutputFilePath}' -Encoding UTF8; Get-Content '{temporalRemoteErrorFilePath}' -Encoding UTF8; Remove-Item '{temporalRemoteOutputFilePath}'; Remove-Item '{temporalRemoteErrorFilePath}'; }}";
                            }

                            // The -Credential parameter is appended to modifiedCommand only after
                            // the TrustedHosts check, and only on this branch.
                            if (_customCredentials)
                            {
                                // Clear previous commands
                                ps.Commands.Clear();

                                // Get the trusted hosts value
                                string hostName = _host.HostAddress;
                                // Explicit credentials to a host outside TrustedHosts are refused
                                // by WinRM, so the list is read before connecting.
                                string trustedHostCommand = "Get-Item -Path WSMan:\\localhost\\Client\\TrustedHosts | Select-Object -ExpandProperty Value";

                                ps.AddScript(trustedHostCommand);

                                // Execute the command to get the trusted hosts
                                Collection<PSObject> result = ps.Invoke();

                                // Clear the commands in the PowerShell instance
                                ps.Commands.Clear();

                                // Obtain the value of the trusted hosts property
                                string trustedHosts = result.Count > 0 ? result[0]?.BaseObject?.ToString() : string.Empty;

                                // Writing TrustedHosts needs elevation; without it the run stops
                                // instead of failing at connect time.
                                if (IsRunningAsAdmin())
                                {
                                    // A wildcard entry already covers every host, and an exact
                                    // match is compared against the comma-separated entries.
                                    if (trustedHosts != null && !trustedHosts.Contains("*") && !trustedHosts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(hostName))
                                    {
                                        // Add the host to the trusted hosts list
                                        string addTrustedHostCommand = $"Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{EscapePsSingleQuoted(hostName)}' -Concatenate -Force";
                                        ps.AddScript(addTrustedHostCommand);
                                        ps.Invoke();
                                        ps.Commands.Clear();
                                    }
                                }
                                else
                                {
                                    if (trustedHosts != null && !trustedHosts.Contains("*") && !trustedHosts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(hostName))
                                    {
                                        // Display an error message to the user
                                        ps.Commands.Clear();
                                        Log($"Error: {_host.HostAddress} is not in the trusted hosts list. Please add the host manually or run the application as administrator.");
                                        // This runs on the calling thread rather than through the
                                        // dispatcher.
                                        _propertyInfo.SetValue(_host, "Host not in trusted hosts list.");
                                        return;
                                    }
                                }

                                // Decrypt the password
                                string password = !_isPasswordEncrypted ? _host.Password : DecryptPassword(_host.Password);

                                // Create the credential object; the password goes in as a variable,
                                // never as script text, and the variable is removed once converted.
                                runspace.SessionStateProxy.SetVariable("shellPassword", password);
                                string securePasswordCommand = "$securePassword = ConvertTo-SecureString $shellPassword -AsPlainText -Force; Remove-Variable shellPassword";
                                string credentialCommand = $"$credential = New-Object System.Management.Automation.PSCredential ('{EscapePsSingleQuoted(_host.Domain)}\\{EscapePsSingleQuoted(_host.Username)}', $securePassword)";

                                // Execute the commands to create the credential object
                                ps.AddScript(securePasswordCommand);
                                ps.AddScript(credentialCommand);
                                // Both scripts run in the shared runspace, so $credential stays
                                // defined for the Invoke-Command that follows.
                                ps.Invoke();

                                // Clear the commands in the PowerShell instance
                                ps.Commands.Clear();

                                // Add the credential parameter to the command
                                modifiedCommand += " -Credential $credential";
                            }

                            // Agregar el comando a PowerShell
                            ps.AddScript(modifiedCommand);

                            // Ejecutar el script
                            PSDataCollection<PSObject> results = await Task.Factory.FromAsync(ps.BeginInvoke(), ps.EndInvoke);

                            // Procesar los resultados en el hilo de la UI
                            _dispatcher.Invoke(() => ProcessCommandResults(results, ps));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Invoke blocks until the UI thread has logged and set the host property.
                _dispatcher.Invoke(() =>
                {
                    Log($"Error executing command: {ex.Message}");
                    _propertyInfo.SetValue(_host, "Error executing command");
                });
            }
        }

        private void ProcessCommandResults(PSDataCollection<PSObject> results, PowerShell ps)
        {
            var outputBuilder = new StringBuilder();

            // Results come first, then errors, then warnings, each on its own line.
            if (results.Count > 0)
            {
                foreach (PSObject result in results)
                {
                    outputBuilder.AppendLine(result.ToString());
                }
            }

            // Capturar los errores
            if (ps.Streams.Error.Count > 0)
            {
                foreach (ErrorRecord error in ps.Streams.Error)
                {
                    outputBuilder.AppendLine("Error: " + error.ToString()); // Asegurándonos de que lo tratamos como string
                }
            }

            // Si hay advertencias, las capturamos también
            if (ps.Streams.Warning.Count > 0)
            {
                foreach (WarningRecord warning in ps.Streams.Warning)
                {
                    outputBuilder.AppendLine("Warning: " + warning.Message);
                }
            }

            // Si no hay resultados ni errores, devolver un mensaje por defecto
            string output = outputBuilder.Length > 0 ? outputBuilder.ToString() : "No output or command recognized";

            // Log the command execution
            Log("Command executed");

            // Append the output to the RichTextBox
            if (!_isLocal || _isLocalWithOutput)
            {
                GenerateRTFContent(output);
            }
            else
            {
                // Every whitespace run collapses to a single space, so multi-line output fits a
                // single cell.
                output = Regex.Replace(output, @"\s+", " ").Trim();

                // If the command is executed on the local machine, update the output in the property
                _propertyInfo.SetValue(_host, output);
            }
        }

        private void GenerateRTFContent(string output)
        {
            // Build the RTF content
            var rtfBuilder = new StringBuilder();

            // Add RTF header
            rtfBuilder.Append(RtfHeader);

            if (_isEmbedded)
            {
                // Check the action that is being executed
                string bold = _commandName;
                
                // These service and process actions take the target name from the third
                // space-separated word of the command, with quotes removed.
                if (_commandName == "Query" || _commandName == "Start" || _commandName == "Stop" || _commandName == "Restart" || _commandName == "Terminate")
                {
                    // Throws IndexOutOfRange when the command has fewer than three words.
                    bold += " " + _commandToRun.Split(' ')[2].Replace("\"", "");
                }

                // Add the host label in bold (if we are on the tab "Embedded Actions")
                rtfBuilder.Append(@"\b\f0 " + EscapeRtf(bold) + @"\b0\par ");
            }
            else
            {
                // Add the issued command in bold
                rtfBuilder.Append(@"\b\f0 " + EscapeRtf(_commandToRun) + @"\b0\par ");
            }

            // Add the date and time in italics
            rtfBuilder.Append(@"\i " + EscapeRtf(DateTime.Now.ToString()) + @"\i0\par ");

            // Split the output into lines
            string[] lines = output.Split(new[] { "\n" }, StringSplitOptions.None);

            // Find the index of the first and last non-empty lines
            int firstNonEmptyIndex = 0;

            while (firstNonEmptyIndex < lines.Length && string.IsNullOrWhiteSpace(lines[firstNonEmptyIndex]))
            {
                firstNonEmptyIndex++;
            }

            // For all-blank output the first index ends past the last, so no line is written.
            int lastNonEmptyIndex = lines.Length - 1;

            while (lastNonEmptyIndex >= 0 && string.IsNullOrWhiteSpace(lines[lastNonEmptyIndex]))
            {
                lastNonEmptyIndex--;
            }

            // Append the lines to the RTF content
            for (int i = firstNonEmptyIndex; i <= lastNonEmptyIndex; i++)
            {
                string escapedLine = EscapeRtf(lines[i].Trim());

                // Add the line to the RTF content (with a new line character)
                rtfBuilder.Append(escapedLine + @"\par ");
            }

            // Add a newline at the end and close the group opened by the header
            rtfBuilder.Append(@"\par }");

            // Delete the line endings
            output = Regex.Replace(output, @"\s+", " ").Trim();

            // If the output is empty, add a message
            if (string.IsNullOrEmpty(output))
            {
                // When output is blank, a readable summary replaces it, e.g. Stop on a command
                // whose third word is "Spooler" gives Stop executed on Spooler service.
                if (_commandName != "Query" && _commandName != "Start" && _commandName != "Stop" && _commandName != "Restart" && _commandName != "Terminate")
                {
                    output = _commandName + " executed";
                }
                else
                {
                    output = _commandName + " executed on " + _commandToRun.Split(' ')[2].Replace("\"", "");

                    if (_commandName != "Terminate")
                    {
                        output += " service";
                    }
                    else
                    {
                        output += " process";
                    }
                }
            }

            // Update the command output to TextBox (and Host)
            _propertyInfo.SetValue(_host, output);

            // Save content on the tab
            _host.CommandOutputTab += rtfBuilder.ToString();

            // Get the first paragraph to check for header
            if (_commandOutputRichTextBox.Document.Blocks.FirstBlock is Paragraph paragraph)
            {
                TextRange textRange = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
                string textContent = textRange.Text;

                // Check if it contains the hostname
                if (!textContent.Contains(_host.HostAddress))
                {
                    // Add the hostname, inside the group after its RTF header
                    rtfBuilder.Insert(RtfHeader.Length, @"\par" + @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
                }
            }
            else
            {
                // Add the hostname
                rtfBuilder.Insert(RtfHeader.Length, @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
            }

            // Add the RTF content to the RichTextBox
            TextRange tr = new TextRange(_commandOutputRichTextBox.Document.ContentEnd, _commandOutputRichTextBox.Document.ContentEnd);

            // Loading at ContentEnd appends the fragment instead of replacing the document.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfBuilder.ToString())))
            {
                tr.Load(stream, DataFormats.Rtf);
            }

            // Scroll to the end
            _commandOutputRichTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Carries the same header and append steps as the tail of GenerateRTFContent.
        /// </summary>
        private void UpdateRichTextBox(StringBuilder rtfContent)
        {
            // Get the first paragraph to check for header
            if (_commandOutputRichTextBox.Document.Blocks.FirstBlock is Paragraph paragraph)
            {
                TextRange textRange = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
                string textContent = textRange.Text;

                // Check if it contains the hostname
                if (!textContent.Contains(_host.HostAddress))
                {
                    // Add the hostname
                    rtfContent.Insert(RtfHeader.Length, @"\par" + @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
                }
            }
            else
            {
                // Add the hostname
                rtfContent.Insert(RtfHeader.Length, @"\b " + _host.HostAddress + @" \b0" + "\n" + @"\par ");
            }

            // Add the RTF content to the RichTextBox
            TextRange tr = new TextRange(_commandOutputRichTextBox.Document.ContentEnd, _commandOutputRichTextBox.Document.ContentEnd);

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfContent.ToString())))
            {
                tr.Load(stream, DataFormats.Rtf);
            }

            // Scroll to the end
            _commandOutputRichTextBox.ScrollToEnd();
        }

        // Agregar scape de caracteres especiales para RTF (si es necesario)
        private string EscapeRtf(string text)
        {
            var escapedText = new StringBuilder();

            // A null text throws here.
            foreach (char c in text)
            {
                // Escapando caracteres según RTF
                if (c > 127)
                {
                    // Convertir caracteres no ASCII a escapes Unicode
                    escapedText.Append(@"\u" + Convert.ToInt32(c).ToString() + "?");
                }
                else
                {
                    // Backslash and braces are the RTF control characters; everything else passes
                    // through as is.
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
        /// Both report methods run on the UI thread via BeginInvoke.
        /// </summary>
        private void ReportPublicAddress()
        {
            _propertyInfo.SetValue(_host, "Public IP address");
            Log("Host address is a public IP address. Command execution not supported.");
        }

        private void ReportInvalidCommand()
        {
            _propertyInfo.SetValue(_host, "Command " + _commandToRun + " not valid");
            Log("Command " + _commandToRun + " not valid");
        }
    }
}
