namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand
{
    public enum DrawerTaskType
    {
        Eject,
        Retract,
        Home
    }
}
