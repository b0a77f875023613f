using Flash.DataModel.Modules;

namespace Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions
{
    /// <summary>
    /// What the roller exchange asks of the primer/roller (besides homing it): open the pressure arm fully and move
    /// the roller arm to its upper limit.
    /// </summary>
    public interface IExchangeRollerModule : IModuleWithHome
    {
        /// <summary>
        /// Homing is inherited from IModuleWithHome; these two are the only extra moves.
        /// </summary>
        void UnclampPressureArm();

        void MoveRollerArmToUpperLimit();
    }
}
