/*
 * Contract for the full startup sequence, plus the recovery state access inherited from
 * IInstrumentRecovery.
 */
using System.Threading.Tasks;
using Flash.DataModel.Service;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IInitializeOperator : IInstrumentRecovery
{
	Task<InitializeOperatorResult> Initialize();
}
