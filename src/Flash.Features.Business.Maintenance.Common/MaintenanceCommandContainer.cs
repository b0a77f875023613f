/*
 * Declares a container for maintenance commands: keyed dictionaries for thermocycler and primer
 * commands, single slots for the imager, hand and transport lock, and generic set, get and abandon
 * methods with an optional module name.
 */
using System.Collections.Generic;

using Flash.Common;
using Flash.DataModel.Modules;

namespace Flash.Features.Business.Maintenance.Common
{
    public interface IMaintenanceCommandContainer
    {
        Dictionary<string, ICommand> ThermocyclerCommands { get; }
        Dictionary<string, ICommand> PrimerCommands { get; }
        ICommand ImagerCommand { get; set; }
        ICommand HandCommand { get; set; }
        ICommand TransportLockCommand { get; set; }

        T SetCommand<T>(T command, string moduleName = null) where T : ICommand;

        void AbandonCommand<T>(string moduleName = null) where T : class, ICommand;

        T GetCommand<T>(string moduleName = null) where T : class, ICommand;
    }
}
