/*
 * Runs a drawer eject, retract or homing move on a thread-pool task, booking the drawer module to
 * this command while it runs. RunAsync books the drawer, logs and notifies start on the calling
 * thread, then does the move in the background. The task state becomes Completed only when the
 * move returns without throwing; any exception goes to HandleError. The finally block then unbooks
 * the drawer, logs the final state and notifies the end. RunHomeAsync follows the same shape but
 * reports through HomeStarted and HomeCompleted events on the Redbus bus instead of the notifier.
 */
using System;
using System.Threading.Tasks;
using Talbetra.Flash.Common.Logger;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.Drawer;
using Redbus.Events;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand;

public class DrawerCommand : CommandBase<DrawerTask, ICommandNotifier>, ICommand
{
    private readonly IDrawerModule _drawerModule;

    public DrawerCommand(DrawerTask task, IDrawerModule drawerModule, ICommandNotifier taskStateChangeInvoke, ICSWLogger logger) : base(task, taskStateChangeInvoke, logger)
    {
        _drawerModule = drawerModule;
        CommandTask = task;
    }

    public DrawerTask CurrentTask => CommandTask;
    
    /// <summary>
    /// Log prefix joining the drawer name and task type, e.g. "&lt;name&gt;, Eject".
    /// </summary>
    private string DrawerSection => $"{_drawerModule.Name}, {CommandTask.Type}";

    public Task RunAsync()
    {
        _drawerModule.BookedBy = this;
        _logger.LogInfo(DrawerSection + ", Start.");
        NotifyTaskStart();
        return Task.Run(() =>
        {
            try
            {
                // Any type other than Eject is treated as a retract.
                if (CommandTask.Type == DrawerTaskType.Eject)
                { 
                    _drawerModule.Eject();
                }
                else
                {
                    _drawerModule.Retract();
                }
                
                CommandTask.State = TaskState.Completed;
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the drawer is released even when the move
                // throws.
                _drawerModule.BookedBy = null;
                _logger.LogInfo($"{DrawerSection}, End ({CommandTask.State})");
                NotifyTaskEnd();
            }
        });
    }
    
    public Task RunHomeAsync()
    {
        _drawerModule.BookedBy = this;
        // invoke HomeStartedResponse
        var homeStartedResponse = new HomeStartedResponse(_drawerModule.Name);
        // PublishAsync is not awaited, so the start event is sent without waiting for delivery
        // before homing begins.
        RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<HomeStartedResponse>(homeStartedResponse));
        return Task.Run(() =>
        {
            try
            {
                _drawerModule.Home();
                CommandTask.State = TaskState.Completed;
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                _drawerModule.BookedBy = null;
                // invoke HomeCompletedResponse
                var homeCompletedResponse = new HomeCompletedResponse(_drawerModule.Name);
                // Published in finally, so the completed event goes out even after a homing
                // failure; only the task state tells the two apart.
                RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<HomeCompletedResponse>(homeCompletedResponse));
            }
        });
    }
}
