namespace Clink.Encode;

// One-way safety latch: once the encoder emits a timestamp that is not greater than the previous one (the
// B-frame reorder hazard), every further sample is refused and Detail records where it happened. Until then
// every sample is accepted. Accept runs on the output thread; Tripped may be read from other threads.
sealed class OutputOrderGuard
{
    long _last;
    bool _any;
    /// <summary>
    /// volatile so other threads see the trip without a lock; _last and _any are only touched on
    /// the output thread.
    /// </summary>
    volatile bool _tripped;

    public bool Tripped => _tripped;
    public string? Detail { get; private set; }

    public bool Accept(long pts)
    {
        if (_tripped) return false;
        // Equal timestamps trip too: output must be strictly increasing.
        if (_any && pts <= _last) { Detail = $"pts {pts} after {_last}"; _tripped = true; return false; }
        _last = pts;
        _any = true;
        return true;
    }
}
