/*
 * One entry on the undo stack. Type names the operation that MainViewModel.Undo reverses; Before
 * holds a single task's snapshot, and ClearedTasks the snapshots of a clear or a reorder.
 */
using System.Collections.Generic;

namespace tsk.Models;

/// <summary>
/// Undo記録
/// </summary>
public class UndoAction
{
    /// <summary>Add / Delete / Toggle / Edit / Category / Clear / Sort</summary>
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public TaskItem? Before { get; set; }
    public long? TaskId { get; set; }
    public List<TaskItem>? ClearedTasks { get; set; }
}
