/*
 * Keeps the active protocol commands keyed by plate barcode and lets callers add, look up, move,
 * abort, interrupt and remove them. Each member except ToString takes the single _sync lock before
 * touching the list. Abort and interrupt calls pick their command under the lock but run the
 * blocking Abort or Interrupt on a thread-pool task, and return an already completed null task
 * when nothing qualifies. A separate field holds the imaging command being interrupted, so a
 * second interrupt request is refused until the first one finishes.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.PrimeAndRollCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ThermocycleCommand;
using Flash.Module.Drawer;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.State
{
  public sealed class CommandsContainer : ICommandsContainer
  {
    /// <summary>
    /// Entries are only added through AddOrReplaceCommand, which keeps at most one pair per
    /// barcode, in insertion order.
    /// </summary>
    private readonly List<KeyValuePair<string, INormalProtocolCommand>> _commands = new List<KeyValuePair<string, INormalProtocolCommand>>();
    /// <summary>
    /// Non-null only while an interrupt task is running; that task's finally block clears it.
    /// </summary>
    private ImagingCommand _interruptingImagingCommand;
    private readonly object _sync = new object();

    public Task<INormalProtocolCommand> AbortCommandAsync(string barcode)
    {
      lock (_sync)
      {
        // A barcode whose task is not in an abortable state gives the same null result as an
        // unknown barcode.
        int index = _commands.FindIndex(kvp => kvp.Key == barcode && kvp.Value.ProtocolTask.State.IsAbortable());
        if (index == -1)
          return Task.FromResult<INormalProtocolCommand>(null);

        INormalProtocolCommand command = _commands[index].Value;
        if (command is IAbortableCommand abortableCommand)
        {
          // Abort runs on the thread pool, so the lock is released as soon as the task is
          // returned; the task's result is the aborted command.
          return Task.Run(() =>
          {
            abortableCommand.Abort();
            return command;
          });
        }

        // A matching command that does not implement IAbortableCommand is reported as null, as if
        // it were not found.
        return Task.FromResult<INormalProtocolCommand>(null);
      }
    }

    public void AbortAllCommands()
    {
      lock (_sync)
      {
        // The query is evaluated inside the lock; abortable commands of any other type are skipped
        // without being aborted.
        IEnumerable<INormalProtocolCommand> commands = _commands.Select(kvp => kvp.Value).Where(cmd => cmd.ProtocolTask.State.IsAbortable());
        foreach (INormalProtocolCommand theCommand in commands)
        {
          if (theCommand is PrimeAndRollCommand primeAndRollCommand)
          {
            primeAndRollCommand.InstrumentShutdownAbort();
          }
          else if (theCommand is ThermocycleCommand thermocycleCommand)
          {
            thermocycleCommand.InstrumentShutdownAbort();
          }
          else if (theCommand is ImagingCommand imagingCommand)
          {
            imagingCommand.InstrumentShutdownAbort();
          }
        }
      }
    }

    public void AddOrReplaceCommand(string barcode, INormalProtocolCommand command)
    {
      lock (_sync)
      {
        KeyValuePair<string, INormalProtocolCommand> kvp = new KeyValuePair<string, INormalProtocolCommand>(barcode, command);
        // Replacing an entry keeps its position in the list.
        int index = _commands.FindIndex(kvp => kvp.Key == barcode);
        if (index == -1)
        {
          _commands.Add(kvp);
        }
        else
        {
          _commands[index] = kvp;
        }
      }
    }

    public INormalProtocolCommand GetCommand(string barcode)
    {
      lock (_sync)
      {
        KeyValuePair<string, INormalProtocolCommand> kvp = _commands.FirstOrDefault(kvp => kvp.Key == barcode);
        // With no match, FirstOrDefault returns a default pair whose Value is null.
        return kvp.Value;
      }
    }

    public INormalProtocolCommand GetCommand(IModule module)
    {
      lock (_sync)
      {
        // IModule is an interface, so == here compares references; the first command whose plate
        // sits in that module is returned.
        KeyValuePair<string, INormalProtocolCommand> kvp = _commands.FirstOrDefault(kvp => kvp.Value.CurrentPlatePosition.Module == module);
        return kvp.Value;
      }
    }

    public void UpdateCurrentPosition(string barcode, IModule newPosition)
    {
      lock (_sync)
      {
        // A null position leaves the current position unchanged.
        if (newPosition == null)
          return;

        // Updates existing container
        INormalProtocolCommand command = _commands.FirstOrDefault(kvp => kvp.Key == barcode).Value;
        if (command != null)
        {
          // We need to update Drawer position for the Plate because it can change at any stage
          if (newPosition is IDrawerModule drawer)
          {
            // For a drawer, the new module is not used; the position is rebuilt from the plate's
            // initial drawer module and slot.
            PlatePositionAtDrawer drawerPosition = command.ProtocolTask.PlateInfo.InitialPositionAtDrawer;
            command.CurrentPlatePosition = new PlatePositionAtDrawer(drawerPosition.Module, drawerPosition.DrawerSlot);
          }
          else
            command.CurrentPlatePosition = new PlatePosition(newPosition);
        }
      }
    }

    public Task<ImagingCommand> InterruptAnyOngoingImagingCommand()
    {
      lock (_sync)
      {
        if (_interruptingImagingCommand != null)
          return Task.FromResult<ImagingCommand>(null);

        int index = _commands.FindIndex(x => x.Value is ImagingCommand && x.Value.ProtocolTask.State.IsAbortable());
        if (index == -1)
          return Task.FromResult<ImagingCommand>(null);

        ImagingCommand cmd = _commands[index].Value as ImagingCommand;
        // Set before the task starts, so any later caller that takes the lock sees it and backs
        // off.
        _interruptingImagingCommand = cmd;
        return Task.Run(() =>
        {
          try
          {
            cmd.Interrupt();
            return cmd;
          }
          finally
          {
            // The finally runs on the pool thread after the outer lock is released, so it takes
            // the lock again; it clears the field even when Interrupt throws, and the exception
            // then surfaces through the task.
            lock (_sync)
            {
              _interruptingImagingCommand = null;
            }
          }
        });
      }
    }

    public bool ContainsPcrCommand(string barcode)
    {
      lock (_sync)
      {
        return _commands.Any(kvp => kvp.Key == barcode && kvp.Value is IPCRCommand);
      }
    }

    public void RemoveCommand(string barcode)
    {
      lock (_sync)
      {
        _commands.RemoveAll(kvp => kvp.Key == barcode);
      }
    }

    public void RemoveAllCommands()
    {
      lock (_sync)
      {
        _commands.Clear();
      }
    }

    public bool OperatorProcessingTasksWithHigherExecutionCount()
    {
      lock (_sync)
      {
        // For example, a command with execution count 2 in a running state gives true, while count
        // 2 with Finished gives false.
        return _commands.Select(c => c.Value).Any(c => c.ProtocolTask.ExecutionCountManager.ExecutionCount > 1 && c.ProtocolTask.State != TaskState.Finished);
      }
    }

    public override string ToString()
    {
      // The output looks like "Commands count: 1", a newline, then "Commands: [B:<barcode>] -
      // ImagingCommand".
      return $"Commands count: {_commands.Count}\nCommands: {string.Join(", ", _commands.Select(kvp =>$"[B:{kvp.Key}] - {kvp.Value.GetType().Name}" ))}";
    }
  }
}
