namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand
{
    public enum DrawerTaskType
    {
        Eject,
        Retract,
        Home,

        // The name the task sequencer uses for the drawer moving out.
        ExtendDrawer = Eject
    }
}
