namespace KingsValley.Engine.Scenes;

/// <summary>Undo and redo of the edited stage, as whole-document JSON snapshots.</summary>
public sealed class EditorHistory
{
    private readonly Stack<string> _undo = new(), _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records one edit; an edit that changed nothing is not recorded. A new edit drops the redo steps.</summary>
    public void Record(string beforeJson, string afterJson)
    {
        if (beforeJson == afterJson) return;
        _undo.Push(beforeJson);
        _redo.Clear();
    }

    /// <summary>The document to restore; the current one when there is nothing to undo.</summary>
    public string Undo(string currentJson) => Step(_undo, _redo, currentJson);

    public string Redo(string currentJson) => Step(_redo, _undo, currentJson);

    private static string Step(Stack<string> from, Stack<string> to, string currentJson)
    {
        if (from.Count == 0) return currentJson;
        to.Push(currentJson);
        return from.Pop();
    }
}
