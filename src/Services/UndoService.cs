/*
 * Keeps undo entries last-in, first-out for the lifetime of the window.
 */
using System.Collections.Generic;
using tsk.Models;

namespace tsk.Services;

/// <summary>
/// Undo履歴
/// </summary>
public class UndoService
{
    private readonly Stack<UndoAction> _actions = new();

    public int Count => _actions.Count;

    public void Push(UndoAction action) => _actions.Push(action);

    /// <summary>直前の操作を取り出す（空ならnull）</summary>
    public UndoAction? Pop() => _actions.Count > 0 ? _actions.Pop() : null;
}
