using Flash.DataModel.EventArguments;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.Storages.Entities.Bridges;
using Flash.Storages.Entities.Repositories.Interfaces;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Storages.Entities.Handlers
{
    public class ImageCapturedHandler : IMessageHandler<ImageCapturedMessage<ImageCapturedData>>, INotificationHandler<ImageCapturedMessage<ImageCapturedData>>
    {
        private readonly IRepositoryBridge _repositoryBridge;
        private readonly IServiceProvider _serviceProvider;

        public ImageCapturedHandler(IRepositoryBridge repositoryBridge, IServiceProvider serviceProvider)
        {
            _repositoryBridge = repositoryBridge;
            _serviceProvider = serviceProvider;
        }
        /// <summary>
        /// Resolves the plate id, checks whether any image transfer for this plate and run step has
        /// already been processed, and sends the transfer-state notification only when none has. It
        /// then raises the image-captured notification on every call.
        /// </summary>
        public async Task Handle(ImageCapturedMessage<ImageCapturedData> notification, CancellationToken cancellationToken)
        {
            // The handler is a singleton; a fresh scope per message gives each call its own
            // repositories and `DbContext`. The scope is disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var flashTaskRepository = scope.ServiceProvider.GetRequiredService<IFlashPlateRepository>();
            var syncTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();

            var data = notification.Data;
            // An unknown plate UUID stops handling with `InvalidOperationException`, so neither
            // notification is sent for that message.
            var flashPlateId = await flashTaskRepository.GetFlashPlateId(data.PlateUuid)
                ?? throw new InvalidOperationException($"Plate {data.PlateUuid} not found in DB!");

            // We can receive N entries for the same run step ==> we want to send the notification only one time:
            var countProcessedImages = await syncTaskRepository.GetProcessedImageTransferCountAsync(flashPlateId, data.RunStepIdx);

            // Several messages can arrive for one run step. Only a count of zero triggers the
            // state notification, so later images of an already processed step skip it.
            if (countProcessedImages == 0)
            {
                // The trailing arguments `false` and `0` are passed as fixed literals for this
                // first notification.
                await _repositoryBridge.NotifyImageTransferStateAsync(data.PlateBarcode, data.PlateUuid, data.RunStepIdx, false, 0);
            }

            // Send the notification (UI refresh):
            _repositoryBridge.NotifyImageCaptured(data);
        }
    }
}
