/*
 * States each error clearing step reports: started, finished, failed.
 */
namespace Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto.Enums
{
    public enum ErrorClearingState
    {
        StartedClearingErrors,
        FinishedClearingErrors,
        Failed
    }
}
