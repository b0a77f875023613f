namespace Flash.Utils.Time.PeriodicTimer;

/// <summary>
/// A periodic timer behind a class of our own, so that callers can be given another one.
/// </summary>
public class PeriodicTimerWrapper : IDisposable
{
	private readonly System.Threading.PeriodicTimer _timer;

	public PeriodicTimerWrapper(TimeSpan period)
	{
		_timer = new System.Threading.PeriodicTimer(period);
	}

	public virtual ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
	{
		return _timer.WaitForNextTickAsync(cancellationToken);
	}

	public void Dispose()
	{
		_timer.Dispose();
		GC.SuppressFinalize(this);
	}
}
