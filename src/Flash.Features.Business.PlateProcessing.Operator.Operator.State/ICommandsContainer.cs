/*
 * Holds the running protocol commands keyed by plate barcode. It offers lookup by barcode or by
 * module, aborting one or all commands, removal, position updates, a check for a PCR command, and
 * interruption of an ongoing imaging command. Aborting a single command and interrupting imaging
 * both return the affected command asynchronously.
 */
using System.Threading.Tasks;
using Flash.DataModel.Modules;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand;
using ImagingCommand = Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImagingCommand;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.State
{
    public interface ICommandsContainer
    {
        public Task<INormalProtocolCommand> AbortCommandAsync(string barcode);
        public void AbortAllCommands();

        public void AddOrReplaceCommand(string barcode, INormalProtocolCommand command);

        public INormalProtocolCommand GetCommand(string barcode);
        INormalProtocolCommand GetCommand(IModule module);

        Task<ImagingCommand> InterruptAnyOngoingImagingCommand();

        bool ContainsPcrCommand(string barcode);

        void RemoveCommand(string barcode);

        void UpdateCurrentPosition(string barcode, IModule newPosition);

        void RemoveAllCommands();

        bool OperatorProcessingTasksWithHigherExecutionCount();
    }
}
