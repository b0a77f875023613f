/*
 * Creates a PeriodicTimerWrapper whose period is given in whole seconds.
 */
namespace Flash.Utils.Time.PeriodicTimer;

public interface IPeriodicTimerCreator
{
	PeriodicTimerWrapper CreateTimer(int periodInSecond);
}
