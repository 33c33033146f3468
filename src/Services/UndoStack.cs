/*
 * Runs each pushed action at once and moves actions between an undo and a redo stack; Changed
 * fires after every push, undo, redo or clear, but not when undo or redo finds its stack empty.
 */
namespace BelbeRex.Services;

/// <summary>
/// Photoshop 式撤销栈；执行新动作时清空重做栈。
/// </summary>
public sealed class UndoStack
{
    private readonly Stack<IUndoableAction> _undoStack = new();
    private readonly Stack<IUndoableAction> _redoStack = new();

    public event Action? Changed;

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// Redo runs before storing, so an action whose Redo throws is never stored and the redo stack
    /// is kept.
    /// </summary>
    public void Push(IUndoableAction action)
    {
        action.Redo();
        _undoStack.Push(action);
        _redoStack.Clear();
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        var action = _undoStack.Pop();
        action.Undo();
        _redoStack.Push(action);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        var action = _redoStack.Pop();
        action.Redo();
        _undoStack.Push(action);
        Changed?.Invoke();
    }

    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        Changed?.Invoke();
    }
}

/// <summary>
/// 向标注列表添加项（undo 时移除）。
/// </summary>
public sealed class AddAnnotationAction<T> : IUndoableAction
{
    private readonly IList<T> _list;
    private readonly T _item;
    private readonly Action? _afterChange;

    public AddAnnotationAction(IList<T> list, T item, Action? afterChange = null)
    {
        _list = list;
        _item = item;
        _afterChange = afterChange;
    }

    public void Redo()
    {
        _list.Add(_item);
        _afterChange?.Invoke();
    }

    public void Undo()
    {
        // Remove drops the first equal element, which is this item unless an equal one sits
        // earlier.
        _list.Remove(_item);
        _afterChange?.Invoke();
    }
}

/// <summary>
/// 从标注列表删除项（undo 时按原索引插回）。
/// </summary>
public sealed class RemoveAnnotationAction<T> : IUndoableAction
{
    private readonly IList<T> _list;
    private readonly T _item;
    private readonly int _index;
    private readonly Action? _afterChange;

    public RemoveAnnotationAction(IList<T> list, T item, Action? afterChange = null)
    {
        _list = list;
        _item = item;
        // The index is taken when the action is built, before Push calls Redo, so it is the
        // position prior to removal, or -1 if the item is absent.
        _index = list.IndexOf(item);
        _afterChange = afterChange;
    }

    public void Redo()
    {
        _list.Remove(_item);
        _afterChange?.Invoke();
    }

    public void Undo()
    {
        // E.g. [a,b,c] minus b stores 1 and undo restores [a,b,c]; an index past Count, or -1,
        // appends instead.
        if (_index >= 0 && _index <= _list.Count)
        {
            _list.Insert(_index, _item);
        }
        else
        {
            _list.Add(_item);
        }

        _afterChange?.Invoke();
    }
}
