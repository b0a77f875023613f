/*
 * A command that carries a plate task, its target module and the plate's current position, which
 * can be set only within this assembly.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    public interface INormalProtocolCommand : ICommand
    {
        public TaskWithPlateBase ProtocolTask { get; }

        public PlatePosition CurrentPlatePosition { get; internal set; }

        public IModule TargetModule { get; }
    }
}
