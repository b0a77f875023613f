/*
 * A MediatR-shaped message bus: notifications go to every handler with no reply, while a request
 * returns a response. Each form has a blocking and an awaitable overload.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions
{
    public interface IMessageBus
    {
        void Publish<TNotification>(TNotification notify) where TNotification : INotification;

        Task PublishAsync<TNotification>(TNotification notify) where TNotification : INotification;

        TResponse PublishRequest<TRequest, TResponse>(TRequest request) where TRequest : IRequest<TResponse>;

        Task<TResponse> PublishRequestAsync<TRequest, TResponse>(TRequest request, CancellationToken token = default)
            where TRequest : IRequest<TResponse>;

        /// <summary>
        /// A request with no response; the returned Task completes when it has been handled.
        /// </summary>
        Task PublishRequest<TRequest>(TRequest request) where TRequest : IRequest;
    }
}
