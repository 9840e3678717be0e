using Pungent_Palettes.Utils;
using Xunit;

namespace Pungent_Palettes.Tests;

public class UndoManagerTests
{
    [Fact]
    public void UndoThenRedoReplaysTheAction()
    {
        var mgr = new UndoManager();
        int value = 0;
        // With applyRedo true the redo runs at push time, so value is 1 at once.
        mgr.Push(new ActionPair("set", redo: () => value = 1, undo: () => value = 0), applyRedo: true);
        Assert.Equal(1, value);

        mgr.Undo();
        Assert.Equal(0, value);
        Assert.True(mgr.CanRedo);

        mgr.Redo();
        Assert.Equal(1, value);
        Assert.True(mgr.CanUndo);
        Assert.False(mgr.CanRedo);
    }

    [Fact]
    public void NewPushClearsRedo()
    {
        var mgr = new UndoManager();
        mgr.Push(new ActionPair("a", () => { }, () => { }));
        mgr.Undo();
        // A push after an undo discards the redo history.
        mgr.Push(new ActionPair("b", () => { }, () => { }));
        Assert.False(mgr.CanRedo);
    }

    [Fact]
    public void PushWhileApplyingIsDropped()
    {
        var mgr = new UndoManager();
        var nested = new ActionPair("nested", () => { }, () => { });
        // Undo of this step pushes while the manager is applying, so that push must be ignored.
        mgr.Push(new ActionPair("outer", redo: () => { }, undo: () => mgr.Push(nested)));

        mgr.Undo();
        Assert.False(mgr.CanUndo);
        Assert.True(mgr.CanRedo);
        Assert.False(mgr.IsApplying);
    }

    [Fact]
    public void CompositeUndoesStepsInReverse()
    {
        var log = new List<string>();
        var composite = new CompositeAction("both");
        composite.Add(new ActionPair("1", () => log.Add("do 1"), () => log.Add("undo 1")));
        composite.Add(new ActionPair("2", () => log.Add("do 2"), () => log.Add("undo 2")));

        composite.Do();
        composite.Undo();
        // Do runs steps in the order added; Undo runs them reversed.
        Assert.Equal(new[] { "do 1", "do 2", "undo 2", "undo 1" }, log);
    }
}
