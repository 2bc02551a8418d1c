namespace VFXReviewWorker;

/// <summary>Bounded ring buffer of aerender log lines — the last N are reported as logTail.</summary>
public sealed class LogTail
{
    private readonly Queue<string> _lines;
    private readonly int _capacity;

    public LogTail(int capacity) { _capacity = capacity; _lines = new Queue<string>(capacity); }

    public void Add(string line)
    {
        // The queue never holds more than capacity lines, oldest dropped first; capacity 0 keeps
        // nothing.
        _lines.Enqueue(line);
        while (_lines.Count > _capacity) _lines.Dequeue();
    }

    public override string ToString() => string.Join('\n', _lines);
}
