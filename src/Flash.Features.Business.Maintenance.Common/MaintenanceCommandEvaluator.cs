/*
 * Declares a fluent set of maintenance preconditions. Each check returns the evaluator, so checks
 * on modules, plates, drawers, the hand, the instrument type and running commands can be chained.
 * The chain ends in CheckAndProceed, which takes the action to run and reports a
 * ServiceResponseCode through its out parameter.
 */
using System;

using Flash.Common;
using Flash.Common.Instrument;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Application.Definition;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;

namespace Flash.Features.Business.Maintenance.Common
{
    public interface IMaintenanceCommandEvaluator
    {
        IMaintenanceCommandEvaluator IsNoOtherCommandRun(string targetModuleName, string commandTypeName);
        IMaintenanceCommandEvaluator IsModuleReady(IModule targetModule);
        IMaintenanceCommandEvaluator IsAnyPlateInModule(IModule targetModule);
        IMaintenanceCommandEvaluator IsNoPlateInModule(IModule targetModule);
        IMaintenanceCommandEvaluator IsDrawerWithPlateReady(string barcode);
        IMaintenanceCommandEvaluator IsDrawerReadyForHostingPlate(PlatePositionAtDrawer platePositionAtDrawer);

        IMaintenanceCommandEvaluator IsMicroplateDefinitionKnown(string barcode);
        IMaintenanceCommandEvaluator IsHandReady();
        IMaintenanceCommandEvaluator IsInstrumentType(params InstrumentType[] acceptableInstrumentTypes);
        /// <summary>
        /// The caller supplies the ServiceResponseCode to tie to this check, rather than the
        /// evaluator choosing one.
        /// </summary>
        IMaintenanceCommandEvaluator IsCommandCurrentlyProcessed(ICommand command, ServiceResponseCode errorCode);

        TResult CheckAndProceed<TResult>(Func<TResult> action, out ServiceResponseCode code);
    }
}
