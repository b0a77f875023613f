using Flash.DataModel.Modules;

namespace Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions
{
    /// <summary>
    /// What the roller exchange asks of the primer/roller.
    /// </summary>
    public interface IExchangeRollerModule : IModuleWithHome
    {
        PrimerRollerModuleState CurrentState { get; }

        void Clamp();

        void UnclampPressureArm();

        void MoveRollerArmToUpperLimit();
    }
}
