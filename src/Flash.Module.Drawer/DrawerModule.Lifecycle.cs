using Flash.DataModel.Modules;

// ReSharper disable once CheckNamespace
namespace Flash.Module.Drawer
{
    public partial class DrawerModule
    {
        /// <summary>
        /// Homes the drawer (it ends retracted) and finds which slots hold a plate.
        /// </summary>
        public void Home()
        {
            StateTransition
                .Prerequisite
                .Any(DrawerModuleState.Initializing, DrawerModuleState.Idle, DrawerModuleState.IdleEjected,
                    DrawerModuleState.IdleRetracted)
                .Begin(DrawerModuleState.Homing)
                .End(DrawerModuleState.IdleRetracted)
                .Execute(HomeDrawerArm);
        }

        public void Shutdown()
        {
            StateTransition
                .Prerequisite
                .Except(DrawerModuleState.NotInitialized)
                .Begin(DrawerModuleState.ShuttingDown)
                .End(DrawerModuleState.NotInitialized)
                .Execute(ShutdownDevices);
        }
    }
}
