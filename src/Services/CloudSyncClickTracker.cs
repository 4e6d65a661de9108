namespace evvoVel.Services;

/// <summary>
/// Counts the clicks on the cloud sync button that follow one another quickly. Three clicks in a
/// row, each within 1.5 s of the one before, make a batch gesture that offers the download of
/// every pending cloud scene.
/// </summary>
public sealed class CloudSyncClickTracker
{
    private const int BatchClickCount = 3;
    private const long MaxClickGapMilliseconds = 1500;

    private int _clickCount;
    private long _lastClickTick;

    /// <summary>
    /// Registers a click made at <paramref name="tickCount64"/> (Environment.TickCount64) and tells
    /// whether it completes a batch gesture. Later quick clicks keep answering true until
    /// <see cref="Reset"/>.
    /// </summary>
    public bool RegisterClick(long tickCount64)
    {
        _clickCount = _clickCount > 0 && tickCount64 - _lastClickTick <= MaxClickGapMilliseconds
            ? _clickCount + 1
            : 1;
        _lastClickTick = tickCount64;
        return _clickCount >= BatchClickCount;
    }

    /// <summary>Forgets the clicks counted so far; the next click starts a new gesture.</summary>
    public void Reset()
    {
        _clickCount = 0;
    }
}
