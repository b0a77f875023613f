/*
 * Immutable description of one drawer job: which drawer by ID, whether to eject or retract, and a
 * fixed task name.
 */
using Flash.DataModel.Tasks;
namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand;

public sealed class DrawerTask : TaskBase
{
    public DrawerTask(DrawerTaskType type, int drawerID)
    {
        Name = "DrawerTask";
        Type = type;
        DrawerID = drawerID;
    }

    public DrawerTaskType Type { get; }
    public int DrawerID { get; }
}
