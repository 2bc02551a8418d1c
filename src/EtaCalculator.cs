namespace VFXReviewWorker;

/// <summary>
/// Rolling-average ETA over the last N inter-frame intervals — one frame
/// per PROGRESS tick, so inter-tick time is seconds/frame.
/// </summary>
public sealed class EtaCalculator
{
    private readonly int _windowSize;
    private DateTimeOffset? _lastFrameAt;
    private readonly Queue<double> _frameSeconds = new();

    public EtaCalculator(int windowSize = 10)
    {
        _windowSize = windowSize;
    }

    public void RecordFrame(DateTimeOffset now)
    {
        if (_lastFrameAt is { } last)
        {
            // The first call only stores a timestamp, so an estimate needs two frames. A window
            // size of zero or less empties the queue every time, so the estimate stays null.
            _frameSeconds.Enqueue((now - last).TotalSeconds);
            while (_frameSeconds.Count > _windowSize)
                _frameSeconds.Dequeue();
        }
        _lastFrameAt = now;
    }

    /// <summary>Seconds remaining at the current average pace, or null with no intervals yet.</summary>
    public int? EstimateSeconds(int framesRemaining)
    {
        if (_frameSeconds.Count == 0 || framesRemaining <= 0)
            return null;
        // E.g. intervals averaging 2.5 s with 40 frames left gives 100 s.
        return (int)Math.Round(_frameSeconds.Average() * framesRemaining);
    }
}
