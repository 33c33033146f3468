/*
 * Declares the contract for an action that can be undone and redone.
 */
namespace BelbeRex.Services;

public interface IUndoableAction
{
    void Undo();
    void Redo();
}
