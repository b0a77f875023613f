/*
 * Exposes the current UTC time through an injectable abstraction.
 */
namespace Flash.Utils.Time;

public interface ISystemClock
{
	DateTime UtcNow { get; }
}
