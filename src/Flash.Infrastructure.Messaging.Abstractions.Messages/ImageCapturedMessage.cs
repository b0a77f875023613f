using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions.Messages
{
    /// <summary>
    /// Published when the imager has saved the image of a well.
    /// </summary>
    public class ImageCapturedMessage<T> : INotification
    {
        public ImageCapturedMessage(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
