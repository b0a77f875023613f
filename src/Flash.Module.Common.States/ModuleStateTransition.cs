/*
 * Wraps one module operation between optional begin and end state changes on a ModuleBase. Callers
 * chain Prerequisite checks, Begin, End, OnException and WaitForExecutionFinish, which all store
 * values in this instance's fields, and then call Execute with the action or function. Execute
 * sets the begin state first and then runs the delegate. A caught exception goes to the exception
 * callback: if the callback returns true, HandleError faults the module and throws, so the end
 * state is never applied. Otherwise the end state follows the delegate.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using Flash.Common.ServiceResponse;

namespace Flash.Module.Common.States
{
    public class ModuleStateTransition<TStateType>
    {
        private readonly ModuleBase<TStateType> _module;
        
        private bool _hasBeginState;
        private bool _hasEndState;
        private TStateType _beginState;
        private TStateType _endState;
        /// <summary>
        /// The default returns true, so any exception faults the module and is rethrown unless the
        /// caller supplies a callback that returns false.
        /// </summary>
        private Func<Exception, bool> _onExceptionAction = _ => true;
        /// <summary>
        /// Optional event supplied by the caller; only the Action overload of Execute resets and
        /// sets it.
        /// </summary>
        private ManualResetEventSlim _manualResetEventSlim;

        public ModuleStateTransition(ModuleBase<TStateType> module)
        {
            _module = module;
            Prerequisite = new ModuleStateTransitionCheck<TStateType>(this, _module);
        }

        public ModuleStateTransitionCheck<TStateType> Prerequisite { get; }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> Begin(TStateType state)
        {
            _beginState = state;
            _hasBeginState = true;

            return this;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> End(TStateType state)
        {
            _endState = state;
            _hasEndState = true;

            return this;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> OnException(Func<Exception, bool> actionOnException)
        {
            _onExceptionAction = actionOnException;

            return this;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Itself)]
        public ModuleStateTransition<TStateType> WaitForExecutionFinish(ManualResetEventSlim manualResetEventSlim)
        {
            _manualResetEventSlim = manualResetEventSlim;
            return this;
        }

        public void Execute(Action action)
        {
            // Reset before any work, so a caller waiting on the event blocks until this execution
            // ends, whether it succeeds or fails.
            _manualResetEventSlim?.Reset();
            
            if (_hasBeginState)
            {
                _module.ChangeState(_beginState);
            }

            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                var proceed = _onExceptionAction.Invoke(ex);
                if (proceed)
                {
                    // Released before HandleError throws so waiters are not left blocked; on this
                    // path the end state and the final Set are skipped.
                    _manualResetEventSlim?.Set();
                    HandleError(ex);
                }
            }

            // Reached on success, or after an exception whose callback returned false; an
            // exception swallowed this way still moves the module to the end state.
            if (_hasEndState)
            {
                _module.ChangeState(_endState);
            }

            _manualResetEventSlim?.Set();
        }

        public TReturn Execute<TReturn>(Func<TReturn> function)
        {
            if (_hasBeginState)
            {
                _module.ChangeState(_beginState);
            }

            // Stays default when the function throws and the callback returns false, so the caller
            // receives default(TReturn), for example 0 for int.
            TReturn returnValue = default;
            try
            {
                returnValue = function.Invoke();
            }
            catch (Exception ex)
            {
                var proceed = _onExceptionAction.Invoke(ex);
                if (proceed)
                {
                    HandleError(ex);
                }
            }

            if (_hasEndState)
            {
                _module.ChangeState(_endState);
            }

            return returnValue;
        }

        private void HandleError(Exception ex)
        {
            // A ServiceResponseException keeps its own code: the module is faulted with it, and a
            // new exception with the same message and code is thrown, reusing the original's inner
            // exception.
            if (ex is ServiceResponseException sre)
            {
                _module.SetFault(sre.ResponseCode);
                throw new ServiceResponseException(sre.Message, sre.ResponseCode, ex.InnerException);
            }

            // For any other exception, an already faulted module keeps its latched ErrorCode;
            // otherwise the subclass's GenericErrorCode is used, and the original exception
            // becomes the inner exception.
            var defaultFaultError = _module.IsFaulted ? _module.ErrorCode : _module.GenericErrorCode;
            _module.SetFault(defaultFaultError);
            throw new ServiceResponseException("Error occurred while executing " + _module.Name + " function.",
                defaultFaultError, ex);
        }
    }
}
