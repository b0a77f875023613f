/*
 * Holds the shared connected and compatible flags, each read and written under its own lock. The
 * setters are internal, so only this assembly can change them.
 */
namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core;

public class SuiteConnectionStatus
{
    /// <summary>
    /// Having two locks means the two flags are not read together as one snapshot: a reader can see
    /// a new connected value next to an old compatible value.
    /// </summary>
    private readonly object _compatibleLock = new();
    private readonly object _connectedLock = new();

    private bool _isSuiteConnected;
    /// <summary>
    /// Null means compatibility is not yet known.
    /// </summary>
    private bool? _isSuiteCompatible;

    public bool? IsSuiteCompatible
    {
        get
        {
            lock (_compatibleLock)
            {
                return _isSuiteCompatible;
            }
        }
        internal set
        {
            lock (_compatibleLock)
            {
                _isSuiteCompatible = value;
            }
        }
    }

    public bool IsSuiteConnected
    {
        get
        {
            lock (_connectedLock)
            {
                return _isSuiteConnected;
            }
        }
        internal set
        {
            lock (_connectedLock)
            {
                _isSuiteConnected = value;
            }
        }
    }
}
