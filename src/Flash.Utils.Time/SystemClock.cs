/*
 * Serves ISystemClock with DateTime.UtcNow, read afresh on each access.
 */
namespace Flash.Utils.Time;

public class SystemClock : ISystemClock
{
	public DateTime UtcNow => DateTime.UtcNow;
}
