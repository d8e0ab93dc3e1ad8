/*
 * Turns the flat task list from DatabaseHelper into display rows grouped under four category
 * headers, and keeps a keyboard cursor on them. Every changing operation follows the same order:
 * push an UndoAction snapshot to UndoService, write through DatabaseHelper, then call Reload.
 * Reload rebuilds Rows from the database and puts the cursor back on the same task ID. The cursor
 * is an index into _taskRowIndices, which lists task rows only, so headers and memo rows are never
 * selected. Undo pops the last snapshot and reverses it by its type, and completing a repeating
 * task inserts its next occurrence.
 */
using tsk.Data;
using tsk.Models;
using tsk.Parsers;
using tsk.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace tsk.ViewModels
{
    /// <summary>
    /// Rows and all the counters are recomputed wholesale by Reload, so any reference held to an
    /// old Rows list goes stale after an operation.
    /// </summary>
    public class MainViewModel
    {
        public List<DisplayRow> Rows { get; private set; } = new();
        public int DoneCount { get; private set; }
        public int TotalCount { get; private set; }
        public int OverdueCount { get; private set; }
        /// <summary>
        /// Value returned by PromoteTasks on the last PromoteAndReload; ordinary Reload calls leave
        /// it unchanged.
        /// </summary>
        public int LastPromotedCount { get; private set; }
        /// <summary>
        /// Counts tasks matching SearchFilter in the four shown categories. The count is taken
        /// before HideCompleted is applied, so completed matches are included even when hidden, and
        /// it is zero when no search is active.
        /// </summary>
        public int MatchCount { get; private set; }
        /// <summary>
        /// Keyed by category code such as WEEK, not by header label, and valued by the visible task
        /// rows left after the search and hide filters.
        /// </summary>
        public Dictionary<string, int> CategoryCounts { get; private set; } = new();
        public string? LastUndoMessage { get; private set; }
        public string? SearchFilter { get; set; }
        public bool HideCompleted { get; set; }

        /// <summary>
        /// Task IDs whose notes are expanded; the set outlives Reload, so an open note stays open
        /// across edits, sorting and filtering.
        /// </summary>
        private HashSet<long> _expandedMemos = new();

        /// <summary>メモの表示/非表示を切り替え</summary>
        public void ToggleMemoVisible(long taskId)
        {
            if (_expandedMemos.Contains(taskId))
                _expandedMemos.Remove(taskId);
            else
                _expandedMemos.Add(taskId);
            // Reload is needed because memo rows exist only inside Rows, which is rebuilt rather
            // than patched.
            Reload();
        }

        /// <summary>指定タスクのメモが表示中か</summary>
        public bool IsMemoVisible(long taskId)
        {
            return _expandedMemos.Contains(taskId);
        }

        private readonly DatabaseHelper _db;
        private readonly UndoService _undo = new();

        // ビューに渡すDB参照
        public DatabaseHelper Database => _db;
        /// <summary>並び順モード（null=通常, "date", "name", "status"）</summary>
        public string? SortMode { get; set; }

        /// <summary>現在選択中のタスク（nullなら選択なし）</summary>
        public TaskItem? SelectedTask
        {
            get
            {
                // A position of -1 or one out of range means no selection, for example when no
                // task is visible.
                if (_cursorPos < 0 || _cursorPos >= _taskRowIndices.Count) return null;
                var idx = _taskRowIndices[_cursorPos];
                return Rows[idx].Task;
            }
        }

        /// <summary>カーソル行のインデックス（Rows上の位置）</summary>
        public int SelectedRowIndex
        {
            get
            {
                if (_cursorPos >= 0 && _cursorPos < _taskRowIndices.Count)
                    return _taskRowIndices[_cursorPos];
                return -1;
            }
        }

        /// <summary>ソートモードの表示名</summary>
        public string SortLabel => SortMode switch
        {
            "date" => "Sort: 日付順",
            "name" => "Sort: 名前順",
            "status" => "Sort: 状態順",
            _ => "",
        };

        /// <summary>ソート適用中か</summary>
        public bool IsSorted => !string.IsNullOrEmpty(SortMode);

        /// <summary>削除確認中かどうか</summary>
        public bool IsConfirmingDelete { get; set; }

        /// <summary>一括削除確認中かどうか</summary>
        public bool IsConfirmingClear { get; set; }

        /// <summary>一括削除対象の件数</summary>
        public int ClearTargetCount { get; private set; }

        // 全行リスト（表示用）と、タスク行のインデックス（カーソル移動用）
        private List<int> _taskRowIndices = new();
        /// <summary>
        /// Index into _taskRowIndices, not into Rows; each entry of _taskRowIndices is the Rows
        /// position of a task row. For Rows of header, task A, memo A, task B the list is 1, 3, and
        /// cursor 1 selects task B.
        /// </summary>
        private int _cursorPos = -1; // _taskRowIndices上の位置

        public MainViewModel()
        {
            // Promotion runs before the first Reload, so the first rows already reflect whatever
            // PromoteTasks changed.
            _db = new DatabaseHelper();
            PromoteAndReload();
        }

        public int PromoteAndReload()
        {
            LastPromotedCount = _db.PromoteTasks();
            Reload();
            return LastPromotedCount;
        }

        /// <summary>並び順をリセット</summary>
        public void ClearSort()
        {
            SortMode = null;
            Reload();
        }

        public void Reload()
        {
            // Reads every task once; all rows and counts below come from this one snapshot.
            var all = _db.GetAllTasks();

            // 現在のカーソル対象を記憶（ID）
            long? prevId = SelectedTask?.Id;

            // The lists are replaced only after prevId was read, since SelectedTask indexes into
            // the old Rows and _taskRowIndices.
            Rows = new List<DisplayRow>();
            _taskRowIndices = new List<int>();

            // Fixed display order and header labels; a task whose Category is none of these codes
            // never gets a row but still counts in TotalCount and DoneCount.
            var categories = new[] { ("TODAY", "TODAY"), ("WEEK", "THIS WEEK"), ("NEXT", "NEXT WEEK"), ("SOMEDAY", "SOMEDAY") };

            MatchCount = 0;
            CategoryCounts = new Dictionary<string, int>();

            foreach (var cat in categories)
            {
                var tasksInCat = all.Where(t => t.Category == cat.Item1).ToList();

                // 並び順モードに応じたソート
                if (!string.IsNullOrEmpty(SortMode))
                {
                    switch (SortMode)
                    {
                        case "date":
                            // A null due date sorts as "9999", after any yyyy-MM-dd string, so
                            // undated tasks go last; ties break by title. Without a SortMode the
                            // order is whatever GetAllTasks returned.
                            tasksInCat = tasksInCat.OrderBy(t => t.DueDate ?? "9999").ThenBy(t => t.Title).ToList();
                            break;
                        case "name":
                            tasksInCat = tasksInCat.OrderBy(t => t.Title).ToList();
                            break;
                        case "status":
                            // Open tasks come first, then each group by due date, with undated
                            // tasks last.
                            tasksInCat = tasksInCat.OrderBy(t => t.IsCompleted ? 1 : 0).ThenBy(t => t.DueDate ?? "9999").ToList();
                            break;
                    }
                }

                // The header is added with a bare label and rewritten with its count after the
                // task loop, giving for example "THIS WEEK (3)", because the count is known only
                // after filtering.
                var headerIdx = Rows.Count;
                int visibleCount = 0;
                Rows.Add(new DisplayRow
                {
                    Type = DisplayRow.RowType.Header,
                    HeaderText = cat.Item2
                });

                foreach (var task in tasksInCat)
                {
                    // 検索フィルタ
                    if (!string.IsNullOrEmpty(SearchFilter))
                    {
                        // A leading # switches to an exact, case-insensitive tag match; any other
                        // text is a case-insensitive substring search in the title.
                        if (SearchFilter.StartsWith("#"))
                        {
                            // タグ検索: #タグ名
                            var tag = SearchFilter.Substring(1);
                            if (task.Tag == null || !task.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                                continue;
                            MatchCount++;
                        }
                        else
                        {
                            if (task.Title == null || task.Title.IndexOf(SearchFilter, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            MatchCount++;
                        }
                    }

                    // 完了非表示
                    if (HideCompleted && task.IsCompleted) continue;

                    // Only tasks passing both filters reach here, so the header count and the
                    // cursor list include exactly these.
                    visibleCount++;
                    // The index is recorded before the Add, so it points at the task row itself.
                    _taskRowIndices.Add(Rows.Count);
                    Rows.Add(new DisplayRow
                    {
                        Type = DisplayRow.RowType.Task,
                        Task = task
                    });

                    // メモ表示（展開中のメモがあれば別行）
                    if (!string.IsNullOrEmpty(task.Note) && _expandedMemos.Contains(task.Id))
                    {
                        // Memo rows carry the same Task but are not added to _taskRowIndices, so
                        // the cursor moves past them.
                        Rows.Add(new DisplayRow
                        {
                            Type = DisplayRow.RowType.Memo,
                            MemoText = task.Note,
                            Task = task
                        });
                    }
                }

                CategoryCounts[cat.Item1] = visibleCount;
                Rows[headerIdx].HeaderText = cat.Item2 + " (" + visibleCount + ")";
            }

            // These counters cover every task in the database, regardless of search, hiding or
            // category.
            DoneCount = all.Count(t => t.IsCompleted);
            TotalCount = all.Count;
            OverdueCount = all.Count(t => t.OverdueDays >= 0);

            // カーソル位置を復元（前回選択していたタスクがあればそこに、なければ最初のタスク行に）
            RestoreCursor(prevId);
            // Selection flags are reapplied after every rebuild because the new rows start
            // unselected.
            ApplySelection();
        }

        /// <summary>メモの編集用テキストを取得</summary>
        public string? GetSelectedNote()
        {
            var task = SelectedTask;
            if (task == null) return null;
            // Returns "" for a task without a note, so the editor opens empty; null means nothing
            // is selected.
            return task.Note ?? "";
        }

        /// <summary>メモを保存</summary>
        public void CommitNote(string? note)
        {
            var task = SelectedTask;
            if (task == null) return;

            // The snapshot is taken before the note changes, so Undo restores the old note through
            // Update.
            _undo.Push(new UndoAction
            {
                Type = "Edit",
                Description = "メモ編集: " + task.Title,
                Before = task.Clone(),
                TaskId = task.Id
            });

            // Blank or whitespace-only input removes the note by storing null, which also stops
            // its memo row from showing.
            task.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
            _db.Update(task);
            Reload();
        }
        /// <summary>完了済みタスクの表示/非表示を切替</summary>
        public void ToggleHideCompleted()
        {
            HideCompleted = !HideCompleted;
            Reload();
        }

        /// <summary>カーソルを指定IDのタスクに復元（なければ最初のタスク行）</summary>
        private void RestoreCursor(long? targetId)
        {
            // With nothing selected before, or nothing visible now, the cursor goes to the first
            // task row or to -1.
            if (targetId == null || _taskRowIndices.Count == 0)
            {
                _cursorPos = _taskRowIndices.Count > 0 ? 0 : -1;
                return;
            }

            // Looks for the previous task by ID. If it is gone, for example deleted or filtered
            // out, the old position is clamped into range: cursor 5 with three task rows left
            // becomes 2, and -1 becomes 0.
            for (int i = 0; i < _taskRowIndices.Count; i++)
            {
                var row = Rows[_taskRowIndices[i]];
                if (row.Task != null && row.Task.Id == targetId)
                {
                    _cursorPos = i;
                    return;
                }
            }

            // 見つからなければ近い位置を維持
            _cursorPos = Math.Clamp(_cursorPos, 0, _taskRowIndices.Count - 1);
        }

        /// <summary>全行のIsSelectedをクリアして、カーソル行だけをtrueにする</summary>
        private void ApplySelection()
        {
            // Every row is cleared first, so at most one row is ever marked.
            foreach (var row in Rows)
                row.IsSelected = false;

            if (_cursorPos >= 0 && _cursorPos < _taskRowIndices.Count)
                Rows[_taskRowIndices[_cursorPos]].IsSelected = true;
        }

        /// <summary>カーソルを上に移動（Rows上、ヘッダー・空白をスキップ）</summary>
        public bool MoveCursorUp()
        {
            // Stops at the first task without wrapping; false tells the caller that nothing moved.
            if (_taskRowIndices.Count == 0 || _cursorPos <= 0) return false;
            _cursorPos--;
            ApplySelection();
            return true;
        }

        /// <summary>カーソルを下に移動（Rows上、ヘッダー・空白をスキップ）</summary>
        public bool MoveCursorDown()
        {
            // Stops at the last task without wrapping.
            if (_taskRowIndices.Count == 0 || _cursorPos >= _taskRowIndices.Count - 1) return false;
            _cursorPos++;
            ApplySelection();
            return true;
        }

        // ===== タスク操作 =====

        /// <summary>選択中のタスクの完了状態を切り替える</summary>
        public void ToggleSelectedCompleted()
        {
            var task = SelectedTask;
            if (task == null) return;

            var before = task.IsCompleted;
            _undo.Push(new UndoAction
            {
                Type = "Toggle",
                Description = (before ? "未完了に変更" : "完了に変更") + ": " + task.Title,
                Before = task.Clone(),
                TaskId = task.Id
            });

            var wasIncomplete = !before;
            // Taken from the pre-toggle object; a next occurrence is generated only on the
            // open-to-done direction, never when un-completing.
            var repeatRule = task.RepeatRule; // 完了前にリピートルール取得

            _db.ToggleCompleted(task.Id);

            // 未→完了のとき、リピートがあれば次回タスク生成
            if (wasIncomplete && !string.IsNullOrEmpty(repeatRule))
            {
                // The task is read again after the toggle, so HandleRepeatCompletion, which writes
                // it back with Update, works from the stored row rather than from the object taken
                // before the toggle.
                var allTasks = _db.GetAllTasks();
                TaskItem? freshTask = null;
                foreach (var t in allTasks)
                    if (t.Id == task.Id) { freshTask = t; break; }
                if (freshTask != null)
                    HandleRepeatCompletion(freshTask);
            }

            Reload();
        }

        /// <summary>繰り返しタスクの完了処理（次回タスク生成 + 繰り返し解除）</summary>
        private void HandleRepeatCompletion(TaskItem completedTask)
        {
            DateTime? dueDate = null;
            // The next date is counted from the old due date when it parses, otherwise from today.
            if (completedTask.DueDate != null && DateTime.TryParse(completedTask.DueDate, out var parsed))
                dueDate = parsed;

            var baseDate = dueDate ?? DateTime.Today;
            var nextDate = CalculateNextRepeatDate(completedTask.RepeatRule!, baseDate);
            // An unrecognised rule yields null; then nothing is inserted and the finished task
            // keeps its rule.
            if (!nextDate.HasValue) return;

            var nextCategory = GetCategoryForDate(nextDate.Value);

            // The new occurrence copies only the title and the rule; tag, note and sort order are
            // not carried over.
            var nextTask = new TaskItem
            {
                Title = completedTask.Title,
                Category = nextCategory,
                DueDate = nextDate.Value.ToString("yyyy-MM-dd"),
                IsCompleted = false,
                RepeatRule = completedTask.RepeatRule
            };
            _db.Insert(nextTask);

            // 旧リピートルール解除
            completedTask.RepeatRule = null;
            // Clearing the rule on the finished task means that un-completing and re-completing it
            // will not spawn another occurrence.
            _db.Update(completedTask);
        }

        /// <summary>繰り返しルールから次回日付を計算</summary>
        private DateTime? CalculateNextRepeatDate(string rule, DateTime baseDate)
        {
            // Every branch keeps stepping until the date is after today, so a long-overdue task
            // jumps straight to its next future occurrence; a daily task due three days ago gives
            // tomorrow.
            var today = DateTime.Today;

            if (rule == "daily")
            {
                var next = baseDate.AddDays(1);
                while (next <= today)
                    next = next.AddDays(1);
                return next;
            }

            // The text after weekly: must parse as an integer for the rule to apply, but the step
            // is always seven days from the base date.
            if (rule.StartsWith("weekly:") && int.TryParse(rule.Substring(7), out var dayVal))
            {
                var next = baseDate.AddDays(7);
                while (next <= today)
                    next = next.AddDays(7);
                return next;
            }

            // Checked before the numeric monthly rule, whose int.TryParse would reject end and
            // return null. The result is always the last day of a month after the base month.
            if (rule == "monthly:end")
            {
                var next = baseDate.AddMonths(1);
                var lastDay = new DateTime(next.Year, next.Month, DateTime.DaysInMonth(next.Year, next.Month));
                while (lastDay <= today)
                {
                    next = next.AddMonths(1);
                    lastDay = new DateTime(next.Year, next.Month, DateTime.DaysInMonth(next.Year, next.Month));
                }
                return lastDay;
            }

            // The target day is clamped to the month's length, so monthly:31 lands on day 30 in a
            // 30-day month. Month and year are advanced by hand, and each step re-applies the
            // original target day instead of carrying a clamped day forward.
            if (rule.StartsWith("monthly:") && int.TryParse(rule.Substring(8), out var targetDay))
            {
                var year = baseDate.Year;
                var month = baseDate.Month;
                if (month == 12) { year++; month = 1; } else month++;
                var lastDay = DateTime.DaysInMonth(year, month);
                var targetDate = new DateTime(year, month, Math.Min(targetDay, lastDay));
                while (targetDate <= today)
                {
                    if (month == 12) { year++; month = 1; } else month++;
                    lastDay = DateTime.DaysInMonth(year, month);
                    targetDate = new DateTime(year, month, Math.Min(targetDay, lastDay));
                }
                return targetDate;
            }

            return null;
        }

        /// <summary>指定日付に基づくカテゴリ判定</summary>
        private string GetCategoryForDate(DateTime date)
        {
            return DateParser.ClassifyCategory(date);
        }

        /// <summary>選択中のタスクをカテゴリ間で移動する</summary>
        public void CycleSelectedCategory()
        {
            var task = SelectedTask; if (task == null) return;
            _undo.Push(new UndoAction
            {
                Type = "Category",
                Description = "カテゴリ移動: " + task.Title,
                Before = task.Clone(),
                TaskId = task.Id
            });

            // TODAY goes to WEEK, WEEK to SOMEDAY, and SOMEDAY back to TODAY; any other code, NEXT
            // included, goes to TODAY.
            var newCat = task.Category switch
            {
                "TODAY" => "WEEK",
                "WEEK" => "SOMEDAY",
                "SOMEDAY" => "TODAY",
                _ => "TODAY"
            };

            // Only the category is written here, while Undo restores the whole Before snapshot
            // with Update.
            _db.UpdateCategory(task.Id, newCat);
            Reload();
        }

        /// <summary>新しいタスクを追加してリストを更新する</summary>
        public void AddTask(string title, string category, string? dueDate, string? repeatRule = null, string? tag = null)
        {
            var task = new TaskItem
            {
                Title = title,
                Category = category,
                DueDate = dueDate,
                RepeatRule = repeatRule,
                Tag = tag
            };
            // The undo entry is pushed after the insert because it needs the new ID; Undo deletes
            // by that ID and keeps no snapshot.
            var newId = _db.Insert(task);

            _undo.Push(new UndoAction
            {
                Type = "Add",
                Description = "追加: " + title,
                TaskId = newId
            });

            // Reload puts the cursor back on the previous selection, and the loop below then moves
            // it to the new task. If search or HideCompleted hides the new task, the cursor stays
            // where Reload left it.
            Reload();

            // 新規タスクにカーソルを合わせる
            for (int i = 0; i < _taskRowIndices.Count; i++)
            {
                var row = Rows[_taskRowIndices[i]];
                if (row.Task != null && row.Task.Id == newId)
                {
                    _cursorPos = i;
                    break;
                }
            }
            ApplySelection();
        }

        /// <summary>削除確認モードに入る</summary>
        public void RequestDelete()
        {
            if (SelectedTask == null) return;
            // Only a flag is set; nothing is deleted until ConfirmDelete, and with no selection
            // the mode is not entered.
            IsConfirmingDelete = true;
        }

        /// <summary>削除確認済みの選択タスクを削除する</summary>
        public void ConfirmDelete()
        {
            // The task is read before the flag is cleared; the clone keeps its fields so Undo can
            // ReInsert it.
            var task = SelectedTask;
            IsConfirmingDelete = false;
            if (task == null) return;

            _undo.Push(new UndoAction
            {
                Type = "Delete",
                Description = "削除: " + task.Title,
                Before = task.Clone(),
                TaskId = task.Id
            });

            _db.Delete(task.Id);
            Reload();
        }

        /// <summary>削除確認をキャンセル</summary>
        public void CancelDelete()
        {
            IsConfirmingDelete = false;
        }

        /// <summary>一括削除確認モードに入る</summary>
        public void RequestClear()
        {
            // Counts completed tasks in the whole database, not only visible ones; with none, the
            // confirmation mode is never entered.
            var completedTasks = _db.GetAllTasks()
                .Where(t => t.IsCompleted)
                .ToList();
            ClearTargetCount = completedTasks.Count;
            if (ClearTargetCount == 0) return;
            IsConfirmingClear = true;
        }

        /// <summary>一括削除を実行</summary>
        public void ConfirmClear()
        {
            IsConfirmingClear = false;
            // The completed set is read again at confirm time rather than taken from
            // ClearTargetCount, so the snapshot reflects the database at that moment.
            var completedTasks = _db.GetAllTasks()
                .Where(t => t.IsCompleted)
                .ToList();
            var cloned = new List<TaskItem>();
            foreach (var t in completedTasks)
                cloned.Add(t.Clone());

            // All cleared tasks go into one undo entry, so a single Undo re-inserts them all.
            _undo.Push(new UndoAction
            {
                Type = "Clear",
                Description = "一括削除: " + cloned.Count + "件",
                ClearedTasks = cloned
            });

            _db.ClearCompleted();
            Reload();
        }

        /// <summary>一括削除をキャンセル</summary>
        public void CancelClear()
        {
            IsConfirmingClear = false;
        }

        /// <summary>埋め込みEdit行のテキストを取得（日付＋タイトル＋#タグ）</summary>
        public string? GetEditText()
        {
            var task = SelectedTask; if (task == null) return null;
            // Builds the inline edit text: an MMdd prefix and a space when the due date parses,
            // then the title, then a space and #tag when a tag exists. The year is dropped.
            var datePart = "";
            if (task.DueDate != null && DateTime.TryParse(task.DueDate, out var d))
                datePart = d.ToString("MMdd") + " ";
            var tagPart = "";
            if (!string.IsNullOrEmpty(task.Tag))
                tagPart = " #" + task.Tag;
            return datePart + task.Title + tagPart;
        }

        /// <summary>編集結果を確定する</summary>
        public void CommitEdit(string newText, string category, string? dueDate, string? tag = null)
        {
            var task = SelectedTask; if (task == null) return;

            _undo.Push(new UndoAction
            {
                Type = "Edit",
                Description = "編集: " + task.Title,
                Before = task.Clone(),
                TaskId = task.Id
            });

            // Only title, category, due date and tag are replaced; note, repeat rule and
            // completion state keep their values.
            task.Title = newText;
            task.Category = category;
            task.DueDate = dueDate;
            task.Tag = tag;
            _db.Update(task);
            Reload();
        }

        /// <summary>Undo可能かどうか</summary>
        public bool CanUndo => _undo.Count > 0;

        /// <summary>Undoを実行して直前の操作を元に戻す</summary>
        public string? Undo()
        {
            // Pops the latest entry; returns null when the stack is empty, otherwise the entry's
            // description for display.
            var action = _undo.Pop(); if (action == null) return null;

            switch (action.Type)
            {
                case "Add":
                    if (action.TaskId != null)
                        _db.Delete(action.TaskId.Value);
                    break;
                case "Delete":
                    if (action.Before != null)
                        _db.ReInsert(action.Before);
                    break;
                // Toggle, Edit and Category all write the whole pre-change snapshot back, so every
                // field the operation touched reverts together.
                case "Toggle":
                    if (action.Before != null)
                        _db.Update(action.Before);
                    break;
                case "Edit":
                    if (action.Before != null)
                        _db.Update(action.Before);
                    break;
                case "Category":
                    if (action.Before != null)
                        _db.Update(action.Before);
                    break;
                case "Clear":
                    if (action.ClearedTasks != null)
                    {
                        foreach (var t in action.ClearedTasks)
                            _db.ReInsert(t);
                    }
                    break;
                // Sort entries reuse ClearedTasks for their snapshots and restore only the saved
                // SortOrder values.
                case "Sort":
                    if (action.ClearedTasks != null)
                    {
                        var updates = new List<(long Id, int Order)>();
                        foreach (var t in action.ClearedTasks)
                            updates.Add((t.Id, t.SortOrder));
                        _db.UpdateSortOrders(updates);
                    }
                    break;
            }

            Reload();
            return action.Description;
        }
        /// <summary>検索をクリアしてリストを復元</summary>
        public void ClearSearch()
        {
            SearchFilter = null;
            Reload();
        }

        /// <summary>検索中かどうか</summary>
        public bool IsSearching => !string.IsNullOrEmpty(SearchFilter);

        /// <summary>選択タスクをカテゴリ内で上に移動</summary>
        public bool MoveTaskUp()
        {
            var task = SelectedTask; if (task == null) return false;
            // The order comes from the displayed rows, so the swap acts on what the user sees,
            // including any active SortMode.
            var ordered = GetTasksInCategory(task.Category);
            var idx = FindIndexById(ordered, task.Id);
            // idx <= 0 also covers -1, the case where the task is not found in the displayed list.
            if (idx <= 0) return false; // 先頭

            // Undo記録
            RecordSortUndo(ordered, task.Category);

            // 上のタスクと入れ替え
            (ordered[idx], ordered[idx - 1]) = (ordered[idx - 1], ordered[idx]);
            // The snapshot was recorded before the swap, so the clones keep their old SortOrder
            // values. SaveSortOrders then renumbers the whole displayed list: with A, B, C shown
            // and C moved up, A gets 0, C gets 1 and B gets 2.
            SaveSortOrders(ordered);
            Reload();
            return true;
        }

        /// <summary>選択タスクをカテゴリ内で下に移動</summary>
        public bool MoveTaskDown()
        {
            var task = SelectedTask; if (task == null) return false;
            var ordered = GetTasksInCategory(task.Category);
            var idx = FindIndexById(ordered, task.Id);
            // Returns false at the last task, or when the task is not in the list.
            if (idx < 0 || idx >= ordered.Count - 1) return false; // 末尾

            // Undo記録
            RecordSortUndo(ordered, task.Category);

            // 下のタスクと入れ替え
            (ordered[idx], ordered[idx + 1]) = (ordered[idx + 1], ordered[idx]);
            SaveSortOrders(ordered);
            Reload();
            return true;
        }

        /// <summary>Rows上の現在のカテゴリ順にタスクリストを取得</summary>
        private List<TaskItem> GetTasksInCategory(string category)
        {
            var list = new List<TaskItem>();
            // Walks Rows, so tasks hidden by search or HideCompleted are left out.
            foreach (var row in Rows)
            {
                if (row.Type == DisplayRow.RowType.Task && row.Task != null && row.Task.Category == category)
                    list.Add(row.Task);
            }
            return list;
        }

        /// <summary>ID検索でインデックスを返す</summary>
        private int FindIndexById(List<TaskItem> list, long id)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) return i;
            return -1;
        }

        /// <summary>タスクリストのSortOrderを0..N-1で割り当てて保存</summary>
        private void SaveSortOrders(List<TaskItem> tasks)
        {
            var updates = new List<(long Id, int Order)>();
            for (int i = 0; i < tasks.Count; i++)
                updates.Add((tasks[i].Id, i));
            _db.UpdateSortOrders(updates);
        }

        /// <summary>並び替え直前の状態をUndo記録</summary>
        private void RecordSortUndo(List<TaskItem> tasks, string category)
        {
            // The whole category list is snapshotted, so Undo resets every task's order, not only
            // the two that were swapped.
            var cloned = new List<TaskItem>();
            foreach (var t in tasks)
                cloned.Add(t.Clone());
            _undo.Push(new UndoAction
            {
                Type = "Sort",
                Description = "並び替え: " + category,
                ClearedTasks = cloned
            });
        }
        /// <summary>
        /// Moves to the first visible task in another category, searching forward and then wrapping
        /// to the top. Because rows are grouped by category, the first task found is the first task
        /// of the next category that has visible tasks.
        /// </summary>
        public bool JumpToNextCategory()
        {
            if (_taskRowIndices.Count == 0) return false;
            var current = SelectedTask;
            if (current == null) return false;

            var currentCat = current.Category;
            // 現在位置の次のカテゴリ先頭から順方向検索（末尾まで）
            for (int i = _cursorPos + 1; i < _taskRowIndices.Count; i++)
            {
                var task = Rows[_taskRowIndices[i]].Task;
                if (task != null && task.Category != currentCat)
                {
                    _cursorPos = i;
                    ApplySelection();
                    return true;
                }
            }
            // 末尾まで行ったら先頭からループ（Tab循環）
            for (int i = 0; i < _cursorPos; i++)
            {
                var task = Rows[_taskRowIndices[i]].Task;
                if (task != null && task.Category != currentCat)
                {
                    _cursorPos = i;
                    ApplySelection();
                    return true;
                }
            }
            // False when all visible tasks share one category.
            return false;
        }
    }
}
