/*
 * Keeps two stacks of undoable actions. Push records an action, can run it, and clears the redo
 * stack. Undo and Redo run the top action and move it to the other stack. While an action runs,
 * _applying drops any pushes that the action makes. Changed fires after every change to the
 * stacks.
 */
namespace Pungent_Palettes.Utils;

public sealed class UndoManager
{
    private readonly Stack<IUndoableAction> _undo = new();
    private readonly Stack<IUndoableAction> _redo = new();
    private bool _applying;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsApplying => _applying;
    public event EventHandler? Changed;

    private void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void Push(IUndoableAction action, bool applyRedo = false)
    {
        if (_applying) return; // ignore nested pushes during undo/redo
        _undo.Push(action);
        _redo.Clear();
        // The action is recorded whether or not it runs, so callers that have already made the
        // change pass false.
        if (applyRedo) ApplyInternal(action, isUndo: false);
        NotifyChanged();
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var a = _undo.Pop();
        // If the action throws, it is on neither stack, because it was popped but never pushed.
        ApplyInternal(a, isUndo: true);
        _redo.Push(a);
        NotifyChanged();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var a = _redo.Pop();
        ApplyInternal(a, isUndo: false);
        _undo.Push(a);
        NotifyChanged();
    }

    private void ApplyInternal(IUndoableAction action, bool isUndo)
    {
        _applying = true;
        try
        {
            if (isUndo) action.Undo();
            else action.Do();
        }
        finally { _applying = false; }
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        NotifyChanged();
    }
}
