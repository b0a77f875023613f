/*
 * Makes the plate progress service recalculate and resend every plate's time estimations whenever
 * a progress change is published.
 */
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using MediatR;

namespace Flash.Features.Business.PlateProcessing.Core;

internal sealed class UpdateTimeEstimationHandler : INotificationHandler<ProgressChangedMessage>
{
    private readonly IPlateProgressService _plateProgressService;

    public UpdateTimeEstimationHandler(IPlateProgressService plateProgressService)
    {
        _plateProgressService = plateProgressService;
    }

    /// <summary>
    /// The notification's content is ignored; only its arrival triggers the recalculation.
    /// </summary>
    public Task Handle(ProgressChangedMessage notification, CancellationToken cancellationToken) =>
        _plateProgressService.RecalculateEstimations("Progress changed");
}
