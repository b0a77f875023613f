/*
 * Shuts down the hand module through a guarded state transition, shutting down the hand arm before
 * the gripper arm.
 */
using Flash.Module.Common.States;

namespace Flash.Module.Hand
{
    public partial class HandModule
    {
        public void ShutDown()
        {
            _logger.LogDebug($"Module, {Name}, ");
            AddInnerLog("ShutDown");
            // Allowed from any state but Unknown; the module goes through ShuttingDown and ends in
            // Unknown, the same state that blocks a second call.
            StateTransition.Prerequisite.Except(ModuleState.Unknown)
                .Begin(ModuleState.ShuttingDown)
                .End(ModuleState.Unknown)
                .Execute(() =>
                {
                    HandArm.Shutdown();
                    GripperArm.Shutdown();
                });
        }
    }
}
