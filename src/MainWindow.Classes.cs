/*
 * Defines nested data classes on the main window that WPF bindings can watch through
 * INotifyPropertyChanged. Command gains two deployment settings whose setters always notify. Host
 * holds one machine's address, text results (ping, status, trace, speed test, port test, command
 * output, MAC address, logged users) and credentials, and its setters notify only when the value
 * really changes. CommandStyle carries font defaults, and each Host keeps one per named result.
 * With Newtonsoft.Json, members marked JsonIgnore are left out when a Host is serialized, while
 * the rest, credentials included, are written out.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Net.Http;

namespace RemoteSysManager
{
    public partial class MainWindow : Window
    {

        #region Classes

        public partial class Command : INotifyPropertyChanged
        {
            /// <summary>
            /// The setter raises PropertyChanged on every assignment, even when the new value
            /// equals the old one, unlike the Host setters, which compare first.
            /// </summary>
            public string DeploymentWorkingDirectory
            {
                get => _deploymentWorkingDirectory;
                set
                {
                    _deploymentWorkingDirectory = value;
                    OnPropertyChanged(nameof(DeploymentWorkingDirectory));
                }
            }
            /// <summary>
            /// The getter uses GetValueOrDefault on a nullable backing field, so a delay that was
            /// never set reads as 0, while any assignment stores a non-null value and notifies.
            /// </summary>
            public int DeploymentDelay
            {
                get { return _deploymentDelay.GetValueOrDefault(); }
                set
                {
                    _deploymentDelay = value;
                    OnPropertyChanged(nameof(DeploymentDelay));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The null-conditional Invoke makes this a no-op when nothing has subscribed, so
            /// setters can run before any binding is attached.
            /// </summary>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only the properties named in an initializer change, so new CommandStyle { FontColor =
        /// Brushes.Black } still gets Segoe UI at size 12.
        /// </summary>
        public class CommandStyle
        {
            public string FontFamily { get; set; } = "Segoe UI";  // Default value
            public double FontSize { get; set; } = 12;            // Default value
            /// <summary>
            /// The Brushes static properties hand out shared, frozen brushes, so every default
            /// style points at the same black brush instance.
            /// </summary>
            public Brush FontColor { get; set; } = Brushes.Black; // Default value
        }

        public class Host : INotifyPropertyChanged
        {
            /// <summary>
            /// All backing fields start as the empty string, not null, so a new Host shows blank
            /// cells and the first comparison in each setter is against "".
            /// </summary>
            private string hostAddress = "";
            private string pingReply = "";
            private string hostname = "";
            private string status = "";
            private string commandOutput = "";
            private string commandOutputTab = "";
            private string tracert = "";
            private string speedTest = "";
            private string portTest = "";
            private string pingGuid = "";
            private string username = "";
            private string password = "";
            private string domain = "";
            private string fullUsername = "";
            private string macAddress = "";
            private string loggedUsers = "";




            /// <summary>
            /// Not serialized, and its auto-property raises no PropertyChanged, so setting it from
            /// code sends no change notification to bindings.
            /// </summary>
            [JsonIgnore]
            public bool IsSelected { get; set; }

            /// <summary>
            /// Each Host builds its own dictionary and its own CommandStyle objects, so recoloring
            /// one host's "Status" leaves other hosts alone. Because it is ignored by JSON, a host
            /// loaded from JSON gets these three black defaults again. Editing an entry raises no
            /// notification by itself.
            /// </summary>
            [JsonIgnore]
            public Dictionary<string, CommandStyle> CommandStyles { get; set; } = new Dictionary<string, CommandStyle>
            {
                { "Ping Reply", new CommandStyle { FontColor = Brushes.Black } },
                { "Status", new CommandStyle { FontColor = Brushes.Black } },
                { "Port Test", new CommandStyle { FontColor = Brushes.Black } }
            };

            /// <summary>
            /// Left out of JSON, so a reloaded host starts with an empty PingGuid.
            /// </summary>
            [JsonIgnore]
            public string PingGuid
            {
                get => pingGuid;
                set
                {
                    // C# string != compares contents ordinally, so assigning the same text again
                    // sends no event and bound views do not refresh needlessly.
                    if (pingGuid != value)
                    {
                        pingGuid = value;
                        OnPropertyChanged(nameof(PingGuid)); // Notify UI of the change
                    }
                }
            }

            /// <summary>
            /// Serialized to JSON, along with the other properties that have no JsonIgnore.
            /// </summary>
            public string HostAddress
            {
                get => hostAddress;
                set
                {
                    if (hostAddress != value)
                    {
                        hostAddress = value;
                        OnPropertyChanged(nameof(HostAddress));
                    }
                }
            }

            public string PingReply
            {
                get => pingReply;
                set
                {
                    if (pingReply != value)
                    {
                        pingReply = value;
                        OnPropertyChanged(nameof(PingReply));
                    }
                }
            }

            public string Hostname
            {
                get => hostname;
                set
                {
                    if (hostname != value)
                    {
                        hostname = value;
                        OnPropertyChanged(nameof(Hostname));
                    }
                }
            }

            public string Status
            {
                get => status;
                set
                {
                    if (status != value)
                    {
                        status = value;
                        OnPropertyChanged(nameof(Status));
                    }
                }
            }

            public string CommandOutput
            {
                get => commandOutput;
                set
                {
                    if (commandOutput != value)
                    {
                        commandOutput = value;
                        OnPropertyChanged(nameof(CommandOutput));
                    }
                }
            }

            /// <summary>
            /// Held separately from CommandOutput, and each has its own notification name, so a
            /// binding to one is not told when the other changes.
            /// </summary>
            public string CommandOutputTab
            {
                get => commandOutputTab;
                set
                {
                    if (commandOutputTab != value)
                    {
                        commandOutputTab = value;
                        OnPropertyChanged(nameof(CommandOutputTab));
                    }
                }
            }

            public string Tracert
            {
                get => tracert;
                set
                {
                    if (tracert != value)
                    {
                        tracert = value;
                        OnPropertyChanged(nameof(Tracert));
                    }
                }
            }

            public string SpeedTest
            {
                get => speedTest;
                set
                {
                    if (speedTest != value)
                    {
                        speedTest = value;
                        OnPropertyChanged(nameof(SpeedTest));
                    }
                }
            }


            public string PortTest
            {
                get => portTest;
                set
                {
                    if (portTest != value)
                    {
                        portTest = value;
                        OnPropertyChanged(nameof(PortTest));
                    }
                }
            }


            public string Username
            {
                get => username;
                set
                {
                    if (username != value)
                    {
                        username = value;
                        OnPropertyChanged(nameof(Username));
                    }
                }
            }

            /// <summary>
            /// No JsonIgnore here, so the password is written out in plain text with the rest of
            /// the host whenever the Host is serialized.
            /// </summary>
            public string Password
            {
                get => password;
                set
                {
                    if (password != value)
                    {
                        password = value;
                        OnPropertyChanged(nameof(Password));
                    }
                }
            }

            public string Domain
            {
                get => domain;
                set
                {
                    if (domain != value)
                    {
                        domain = value;
                        OnPropertyChanged(nameof(Domain));
                    }
                }
            }



            /// <summary>
            /// Not serialized and not computed from Username and Domain in this class. It changes
            /// only when something assigns it, so it can differ from those two.
            /// </summary>
            [JsonIgnore]
            public string FullUsername
            {
                get => fullUsername;
                set
                {
                    if (fullUsername != value)
                    {
                        fullUsername = value;
                        OnPropertyChanged(nameof(FullUsername));
                    }
                }
            }


            /// <summary>
            /// Same compare-then-notify pattern: a value equal to the current one leaves the field
            /// and bindings untouched.
            /// </summary>
            public string MacAddress
            {
                get => macAddress;
                set
                {
                    if (macAddress != value)
                    {
                        macAddress = value;
                        OnPropertyChanged(nameof(MacAddress));
                    }
                }
            }

            public string LoggedUsers
            {
                get => loggedUsers;
                set
                {
                    if (loggedUsers != value)
                    {
                        loggedUsers = value;
                        OnPropertyChanged(nameof(LoggedUsers));
                    }
                }
            }

            
            /// <summary>
            /// Marked nullable because the event stays null until a binding or other subscriber
            /// attaches.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// A public entry to the protected raiser, so outside code can force a refresh, for
            /// example after changing a CommandStyles entry. Any name is raised as given, even one
            /// that matches no property.
            /// </summary>
            public void NotifyPropertyChanged(string propertyName)
            {
                OnPropertyChanged(propertyName);
            }
        }


        #endregion Classes

    }
}
