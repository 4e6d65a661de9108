namespace evvoVel.Services;

/// <summary>
/// The client heartbeat's period, and a single slot so that only one heartbeat is in flight at a
/// time: <see cref="TryBegin"/> takes the slot, <see cref="Complete"/> frees it.
/// </summary>
public sealed class ClientHeartbeatSchedule
{
    /// <summary>Time between two heartbeats, measured from the start of the previous one.</summary>
    public static TimeSpan Interval { get; } = TimeSpan.FromMinutes(1);

    private readonly object _sync = new();
    private bool _running;

    /// <summary>
    /// Takes the slot for a heartbeat sent with <paramref name="token"/>. Refused for a blank token
    /// and while another heartbeat has not completed.
    /// </summary>
    public bool TryBegin(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_sync)
        {
            if (_running)
            {
                return false;
            }

            _running = true;
            return true;
        }
    }

    /// <summary>Frees the slot taken by the last successful <see cref="TryBegin"/>.</summary>
    public void Complete()
    {
        lock (_sync)
        {
            _running = false;
        }
    }
}
