/*
 * Waits on the real clock, either as an asynchronous delay that cancellation can end or as a
 * blocking sleep of the calling thread.
 */
namespace Flash.Utils.Time;

public class Delayer : IDelayer
{
	public Task DelayAsync(TimeSpan duration, CancellationToken cancellationToken)
	{
		return Task.Delay(duration, cancellationToken);
	}

	public void ThreadSleep(int millisecondsTimeout)
	{
		Thread.Sleep(millisecondsTimeout);
	}
}
