/*
 * Builds PeriodicTimerWrapper instances whose period is the given number of whole seconds.
 */
namespace Flash.Utils.Time.PeriodicTimer;

public class PeriodicTimerCreator : IPeriodicTimerCreator
{
	public PeriodicTimerWrapper CreateTimer(int periodInSecond)
	{
		return new PeriodicTimerWrapper(TimeSpan.FromSeconds(periodInSecond));
	}
}
