using System;
using Flash.DataModel.Modules;

namespace Flash.Module.Common
{
    /// <summary>
    /// The general base module interface
    /// </summary>
    public interface IModule<TStateType> : IModule
    {
        /// <summary>
        /// Generic counterpart of IModule that exposes the state typed as TStateType.
        /// </summary>
        event EventHandler<ModuleStateChangedEventArgs<TStateType>> OnStateChanged;
        TStateType CurrentState { get; }
    }
}
