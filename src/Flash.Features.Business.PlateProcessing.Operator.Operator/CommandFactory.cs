using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using System.Collections.Generic;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator
{
    /// <summary>
    /// Defines method to create a commend which implements <see cref="ICommand" />.
    /// </summary>
    /// <typeparam name="TCommand">Type of the commend to create</typeparam>
    /// <typeparam name="TTask">Type of the Task that the commend will handle.</typeparam>
    /// <param name="task">The task that the commend will handle.</param>
    /// <param name="faultyIndicator">An indicator of a fault occurred during the creation</param>
    /// <param name="busyTargetModules">A list of busy target modules which delays the command creation</param>
    /// <returns>An instance of <see cref="TCommand"/></returns>
    public delegate TCommand CommandFactory<out TCommand, in TTask>(TTask task, out ServiceResponseCode faultyIndicator, out IEnumerable<IModule> busyTargetModules)
        where TCommand : ICommand
        where TTask : TaskWithPlateBase;
}
