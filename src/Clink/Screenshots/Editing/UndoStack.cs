namespace Clink.Screenshots.Editing;

/// <summary>
/// The editor's history: every committed state, oldest first, and the one shown. A push after an
/// undo drops the redo tail; past the limit the oldest states go.
/// </summary>
internal sealed class UndoStack<T> where T : class
{
    private readonly List<T> _states = [];
    private readonly int _limit;
    private int _index;

    public UndoStack(T initial, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        _limit = limit;
        _states.Add(initial);
    }

    public T Current => _states[_index];

    public bool CanUndo => _index > 0;

    public bool CanRedo => _index < _states.Count - 1;

    /// <summary>How many states are kept, the current one included.</summary>
    public int Count => _states.Count;

    /// <summary>Every kept state, oldest first.</summary>
    public IReadOnlyList<T> States => _states;

    /// <summary>Makes <paramref name="state"/> the current state; false when it already is.</summary>
    public bool Push(T state)
    {
        if (ReferenceEquals(state, Current) || EqualityComparer<T>.Default.Equals(state, Current)) return false;
        _states.RemoveRange(_index + 1, _states.Count - _index - 1);
        _states.Add(state);
        // The oldest states go first, so the newest `limit` stay reachable.
        if (_states.Count > _limit) _states.RemoveRange(0, _states.Count - _limit);
        _index = _states.Count - 1;
        return true;
    }

    public bool Undo()
    {
        if (!CanUndo) return false;
        _index--;
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) return false;
        _index++;
        return true;
    }
}
