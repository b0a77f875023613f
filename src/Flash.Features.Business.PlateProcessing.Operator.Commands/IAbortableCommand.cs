/*
 * Marks a command that can be stopped while it runs, through an Abort method.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Operators.CommandPriorities;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    public interface IAbortableCommand : ICommand
    {
        public void Abort();
    }
}
