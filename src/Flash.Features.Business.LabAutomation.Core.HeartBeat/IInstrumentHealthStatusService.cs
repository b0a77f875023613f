/*
 * Contract for reporting the instrument's current state as an InstrumentState value.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Models;

namespace Flash.Features.Business.LabAutomation.Core.HeartBeat;

public interface IInstrumentHealthStatusService
{
    InstrumentState GetInstrumentStatus();
}
