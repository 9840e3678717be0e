namespace Pungent_Palettes.Utils;

/// <summary>
/// Undo must reverse what Do applied; Label names the step.
/// </summary>
public interface IUndoableAction
{
    string Label { get; }
    void Do();
    void Undo();
}
