/*
 * Tracks running deployment commands and copies so they can be cancelled all at once or per host.
 * Callers register each operation and unregister it later. The cancel methods call Cancel on the
 * matching tracked items, then remove pending hosts from the main window's DeploymentQueue while
 * holding a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using RemoteSysManager.Commands;
using static RemoteSysManager.MainWindow;
namespace RemoteSysManager;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Registered items are kept in registration order, and duplicates are allowed; Remove drops
    /// only the first matching entry.
    /// </summary>
    private List<DeploymentCommand> _deploymentCommands = new List<DeploymentCommand>();
    private List<Copy> _copies = new List<Copy>();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
    }
    public void RegisterDeploymentCommand(DeploymentCommand command)
    {
        _deploymentCommands.Add(command);
    }
    public void RegisterCopy(Copy copy)
    {
        _copies.Add(copy);
    }

    public void UnregisterDeploymentCommand(DeploymentCommand command)
    {
        _deploymentCommands.Remove(command);
    }
    public void UnregisterCopy(Copy copy)
    {
        _copies.Remove(copy);
    }

    /// <summary>
    /// Cancels every registered command, empties the registry, then clears the whole pending queue;
    /// the cast throws if the application's main window is not a MainWindow.
    /// </summary>
    public void CancelAllDeploymentCommands()
    {
        foreach (var command in _deploymentCommands)
        {
            command.Cancel();
        }
        _deploymentCommands.Clear();
       
        var mainWindow = (MainWindow)Current.MainWindow;
        // Locking on the queue object makes the clear wait for any other code holding the same
        // lock.
        lock (mainWindow.DeploymentQueue)
        {
            mainWindow.DeploymentQueue.Clear();
        }
    }

    public void CancelAllCopies()
    {
        foreach (var copy in _copies)
        {
            copy.Cancel();
        }
        _copies.Clear();
        var mainWindow = (MainWindow)Current.MainWindow;
        lock (mainWindow.DeploymentQueue)
        {
            mainWindow.DeploymentQueue.Clear();
        }
    }

    public void CancelSelectedDeploymentCommands(List<Host> selectedHosts)
    {
        // ToList iterates a snapshot, so the registry may change while the loop runs.
        foreach (var command in _deploymentCommands.ToList())
        {
            if (selectedHosts.Contains(command.Host))
            {
                command.Cancel();
               
            }
        }

        var mainWindow = (MainWindow)Current.MainWindow;
        lock (mainWindow.DeploymentQueue)
        {
            // Drops queued hosts that equal any selected host; for example, queue A,B,C with B
            // selected becomes A,C.
            mainWindow.DeploymentQueue.RemoveAll(host => selectedHosts.Contains(host));
        }
    }

    public void CancelSelectedCopies(List<Host> selectedHosts)
    {
        foreach (var copy in _copies.ToList())
        {
            if (selectedHosts.Contains(copy.Host))
            {
                copy.Cancel();
            }
        }

        var mainWindow = (MainWindow)Current.MainWindow;
        lock (mainWindow.DeploymentQueue)
        {
            mainWindow.DeploymentQueue.RemoveAll(host => selectedHosts.Contains(host));
        }
    }
}
