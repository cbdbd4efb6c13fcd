/*
 * Runs tracert.exe against one host's address, gathers its standard output, and publishes the
 * result on the UI thread in three forms. The host's Tracert property gets a one-line summary, its
 * CommandOutputTab history gets an RTF block, and the shared rich text box gets the same block
 * with a host header. Each UI change and each log entry is queued through the dispatcher without
 * being awaited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace RemoteSysManager.Commands
{
	public class Tracert
	{
		private readonly MainWindow.Host _host;
		private readonly Action<string, string, string> _logAction;
		private readonly Dispatcher _dispatcher;
		private readonly RichTextBox _commandOutputRichTextBox;

		public Tracert(MainWindow.Host host, Action<string, string, string> logAction, Dispatcher dispatcher, RichTextBox commandOutputRichTextBox)
		{
			_host = host;
			_logAction = logAction;
			_dispatcher = dispatcher;
			_commandOutputRichTextBox = commandOutputRichTextBox;
		}

		/// <summary>
		/// Tags every message with the host's address and the fixed category "Tracert".
		/// </summary>
		private void Log(string message)
		{
			_logAction(message, _host.HostAddress, "Tracert");
		}

		public async Task ExecuteTracertAsync(string parameters)
		{
			// Queued without awaiting, so the process starts while this status update is still
			// pending on the UI thread.
			_dispatcher.BeginInvoke(() =>
			{
				_host.Tracert = "Tracing routes...";
				string logMessage = "Tracing routes";
				if (!string.IsNullOrEmpty(parameters))
				{
					logMessage += " with parameters: " + parameters;
				}
				Log(logMessage);
			});

			try
			{
				string arguments = $"{parameters} {_host.HostAddress}";
				var processStartInfo = new ProcessStartInfo
				{
					FileName = "tracert.exe",
					Arguments = arguments,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (var process = new Process { StartInfo = processStartInfo })
				{
					StringBuilder outputBuilder = new StringBuilder();

					process.Start();

					// Standard output is read to its end on a background thread before waiting for
					// exit.
					await Task.Run(async () =>
					{
						while (!process.StandardOutput.EndOfStream)
						{
							string line = await process.StandardOutput.ReadLineAsync();
							outputBuilder.AppendLine(line);
						}
					});

					await process.WaitForExitAsync();

					string output = outputBuilder.ToString();
					// Collapses every whitespace run, line breaks included, into one space for the
					// grid; for example, "  1  <1 ms\r\n" becomes "1 <1 ms".
					string gridOutput = Regex.Replace(output, @"\s+", " ").Trim();

					if (string.IsNullOrEmpty(gridOutput))
					{
						gridOutput = "No output";
					}

					StringBuilder rtfContent = new StringBuilder();
					rtfContent.Append(@"{\rtf1\ansi");
					rtfContent.Append(@"\b Tracert Command:\b0\par ");
					rtfContent.Append($@"\i {DateTime.Now}\i0\par ");

					// Splitting on "\n" keeps empty entries, so blank tracert lines still become
					// paragraph breaks.
					string[] lines = output.Split(new[] { "\n" }, StringSplitOptions.None);
					foreach (string line in lines)
					{
						rtfContent.Append(line + @"\par ");
					}

					rtfContent.Append(@"\par }");

					_dispatcher.BeginInvoke(() =>
					{
						_host.Tracert = gridOutput;
						_host.CommandOutputTab += rtfContent.ToString();
						
						// The host address header is inserted only after the history copy is
						// taken, so the shared panel gets it and the machine's own history does
						// not. It goes inside the group, after the RTF header.
						rtfContent.Insert(@"{\rtf1\ansi".Length, $@"\b {_host.HostAddress} \b0{"\n"}\par ");
						// An empty range at the document end makes Load append rather than replace
						// earlier output.
						TextRange textRange = new TextRange(_commandOutputRichTextBox.Document.ContentEnd, _commandOutputRichTextBox.Document.ContentEnd);
						using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfContent.ToString())))
						{
							textRange.Load(stream, DataFormats.Rtf);
						}
						_commandOutputRichTextBox.ScrollToEnd();

						Log("Tracert completed");
					});

					// Standard error is read only when tracert exits with a nonzero code.
					if (process.ExitCode != 0)
					{
						string error = await process.StandardError.ReadToEndAsync();
						_dispatcher.BeginInvoke(() =>
						{
							Log("Error executing tracert: " + error);
						});
					}
				}
			}
			catch (Exception ex)
			{
				_dispatcher.BeginInvoke(() =>
				{
					Log("Error executing tracert command: " + ex.Message);
				});
			}
		}
	}
}
