namespace Flash.DataModel.Suite
{
    /// <summary>
    /// A plate notification that carries an error code (<see cref="IFlashNotification.Error"/>).
    /// </summary>
    public interface IFlashNotificationWithErrorUnion : IFlashNotification
    {
    }
}
