/*
 * Guards a pending ModuleStateTransition by comparing the module's CurrentState with a list of
 * states before the transition runs. Any passes when the current state is in the list; Except
 * passes when it is not. On a pass, the same transition object is returned so the fluent chain
 * continues; otherwise a ServiceResponseException carrying the module's current ErrorCode is
 * thrown. An empty list makes Any always throw and Except always pass.
 */
using JetBrains.Annotations;
using Flash.Common.ServiceResponse;
using System.Linq;

namespace Flash.Module.Common.States
{
    public class ModuleStateTransitionCheck<TStateType>
    {
        private readonly ModuleBase<TStateType> _module;
        private readonly ModuleStateTransition<TStateType> _moduleStateTransition;

        public ModuleStateTransitionCheck(ModuleStateTransition<TStateType> moduleStateTransition,
            ModuleBase<TStateType> module)
        {
            _moduleStateTransition = moduleStateTransition;
            _module = module;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> Any(params TStateType[] states)
        {
            // Equals compares values, so with ModuleState an alias such as Ready matches Idle
            // because both share one value.
            var isInStates = states.Any(c => c.Equals(_module.CurrentState));
            if (isInStates)
            {
                return _moduleStateTransition;
            }

            var stateMessage = string.Join("|", states);
            throw new ServiceResponseException(
                $"Invalid state transition, pre-requisite: {stateMessage}, current: {_module.CurrentState}",
                _module.ErrorCode);
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> Except(params TStateType[] states)
        {
            var isInStates = states.Any(c => c.Equals(_module.CurrentState));
            if (!isInStates)
            {
                return _moduleStateTransition;
            }

            var stateMessage = string.Join("|", states);
            throw new ServiceResponseException(
                $"{_module.Name} Invalid state transition, pre-requisite: {stateMessage}, current: {_module.CurrentState}",
                _module.ErrorCode);
        }
    }
}
