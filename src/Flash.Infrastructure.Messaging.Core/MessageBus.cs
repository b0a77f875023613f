using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Flash.Infrastructure.Messaging.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Infrastructure.Messaging.Core
{
    /// <summary>
    /// Thin layer over MediatR that adds null checks and, for fire-and-forget publishing, error
    /// logging.
    /// </summary>
    public class MessageBus : IMessageBus
    {
        private readonly IMediator _mediator;
        private readonly ICSWLogger _logger;


        public MessageBus(IMediator mediator, ICSWLogger logger)
        {
            _mediator = mediator;
            _logger = logger;
        }

        #region IMessageBus

        /// <summary>
        /// Run a task to publish notification
        /// </summary>
        public void Publish<TNotification>(TNotification notify)
            where TNotification : INotification
        {
            ArgumentNullException.ThrowIfNull(notify);
            // The caller returns at once and handlers run on the thread pool. A handler failure
            // only reaches the log and never the caller.
            Task.Run(async () =>
            {
                try
                {
                    await _mediator.Publish(notify);
                }
                catch (Exception e)
                {
                    _logger.LogError($"An error occurred while publishing notification {notify}.", e);
                }
            });
        }

        /// <summary>
        /// Published notification will be handled in awaited manner
        /// </summary>
        public Task PublishAsync<TNotification>(TNotification notify) where TNotification : INotification
        {
            ArgumentNullException.ThrowIfNull(notify);
            // Unlike Publish, this passes handler exceptions to the caller that awaits the task.
            return _mediator.Publish(notify);
        }

        /// <summary>
        /// Publish a request (synchronous call). Function will return a response.
        /// </summary>
        public TResponse PublishRequest<TRequest, TResponse>(TRequest request)
            where TRequest : IRequest<TResponse>
        {
            ArgumentNullException.ThrowIfNull(request);
            // Blocks the calling thread until the handler finishes. A handler exception arrives
            // wrapped in an AggregateException.
            return _mediator.Send(request).Result;
        }

        /// <summary>
        /// Publish an asynchronous request (asynchronous call). Function will return a
        /// specified object response.
        /// </summary>
        public async Task<TResponse> PublishRequestAsync<TRequest, TResponse>(TRequest request, CancellationToken token = default)
            where TRequest : IRequest<TResponse>
        {
            ArgumentNullException.ThrowIfNull(request);
            return await _mediator.Send(request, token);
        }

        /// <summary>
        /// Publish an asynchronous request (asynchronous call).
        /// </summary>
        public Task PublishRequest<TRequest>(TRequest request) where TRequest : IRequest
        {
            ArgumentNullException.ThrowIfNull(request);
            // The task is returned unawaited, so the caller must await it to see completion or
            // errors.
            return _mediator.Send(request);
        }

        #endregion
    }

}
