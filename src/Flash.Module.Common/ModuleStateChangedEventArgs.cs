/*
 * Immutable payload for module state-change events. ChangeState fills it with the sending module,
 * the new state, an optional reason that is null when not given, and whether an error sound should
 * play.
 */
using System;
using Flash.DataModel.Modules;

namespace Flash.Module.Common
{
    public class ModuleStateChangedEventArgs<TStateType> : EventArgs
    {
        public ModuleStateChangedEventArgs(IModule module, TStateType currentState, string reason, bool playSoundWhenError)
        {
            Module = module;
            CurrentState = currentState;
            Reason = reason;
            PlaySoundWhenError = playSoundWhenError;
        }

        public bool PlaySoundWhenError { get; }
        
        public IModule Module { get; }

        public string Reason { get; }

        public TStateType CurrentState { get; }
    }
}
