namespace SimMiddleware.Core.Platforms;

/// <summary>
/// Circuit breaker: после failureThreshold ошибок подряд — OPEN (запросы не пропускаются),
/// по истечении timeout — одна пробная попытка (HALF-OPEN), успех закрывает.
/// </summary>
public class CircuitBreaker
{
    private readonly int _failureThreshold;
    private readonly TimeSpan _timeout;
    private readonly object _sync = new();
    private DateTimeOffset? _openedAt;
    private bool _trialInProgress;

    public CircuitBreaker(int failureThreshold, TimeSpan timeout)
    {
        _failureThreshold = failureThreshold;
        _timeout = timeout;
    }

    /// <summary>
    /// This counts consecutive failures only, because any success zeroes it.
    /// </summary>
    public int FailureCount { get; private set; }

    public bool AllowRequest()
    {
        lock (_sync)
        {
            if (_openedAt == null) return true;
            // Past the timeout, only one caller gets through. Others stay blocked until that trial
            // records success or failure.
            if (_trialInProgress || DateTimeOffset.UtcNow - _openedAt < _timeout) return false;
            _trialInProgress = true;
            return true;
        }
    }

    public void RecordSuccess() => Reset();

    public void RecordFailure()
    {
        lock (_sync)
        {
            FailureCount++;
            _trialInProgress = false;
            // A failed trial leaves the count at or above the threshold, so the breaker reopens
            // with a fresh timeout.
            if (FailureCount >= _failureThreshold)
                _openedAt = DateTimeOffset.UtcNow;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            FailureCount = 0;
            _openedAt = null;
            _trialInProgress = false;
        }
    }
}
