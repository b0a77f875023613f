/*
 * A protocol command that also exposes a progressive PCR task.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    public interface IPCRCommand : INormalProtocolCommand
    {
        ProgressiveTaskBase PCRTask { get; }
    }
}
