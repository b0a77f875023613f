/*
 * Abstracts asynchronous cancellable delays and blocking thread sleeps in milliseconds.
 */
namespace Flash.Utils.Time;

public interface IDelayer
{
	Task DelayAsync(TimeSpan duration, CancellationToken cancellationToken);

	void ThreadSleep(int millisecondsTimeout);
}
