/*
 * ActionPair wraps a do delegate and an undo delegate as one action. CompositeAction groups
 * several actions into a single entry, so one undo step reverts them all.
 */
namespace Pungent_Palettes.Utils;

public sealed class ActionPair : IUndoableAction
{
    public string Label { get; }
    private readonly Action _do;
    private readonly Action _undo;

    public ActionPair(string label, Action redo, Action undo)
    {
        Label = label; _do = redo; _undo = undo;
    }

    public void Do() => _do();
    public void Undo() => _undo();
}

public sealed class CompositeAction : IUndoableAction
{
    public string Label { get; }
    private readonly List<IUndoableAction> _steps = new();
    public CompositeAction(string label) { Label = label; }

    public void Add(IUndoableAction step) => _steps.Add(step);

    public void Do() { foreach (var s in _steps) s.Do(); }
    /// <summary>
    /// Steps are undone in reverse, so each step sees the state its own Do left. For example, steps
    /// A and B are undone as B then A.
    /// </summary>
    public void Undo() { for (int i = _steps.Count - 1; i >= 0; i--) _steps[i].Undo(); }
}
