/*
 * Contract for raising or lowering a plate's priority by barcode, returning a response code;
 * PlatePriorityChanged carries the resulting priorities.
 */
using System;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;

public interface IPlatePriorityController
{
    event EventHandler<PlatePriorityChangedEventArgs> PlatePriorityChanged;
    ServiceResponseCode IncreasePriority(string plateBarcode);
    ServiceResponseCode DecreasePriority(string plateBarcode);
}
