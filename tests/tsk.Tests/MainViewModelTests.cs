/*
 * The list jobs through MainViewModel, with DateParser, TagHelper and DatabaseHelper joined as
 * MainWindow joins them.
 */
using tsk.Models;
using tsk.Parsers;
using tsk.ViewModels;

namespace tsk.Tests;

/// <summary>
/// Each test gets an empty database in a fresh folder, so task counts start at zero.
/// </summary>
public class MainViewModelTests : AppDataTest
{
    /// <summary>
    /// Read once when the class loads; every expected date below is built from it.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// Monday of the current week, computed as DateParser's WeekStart does. On a Wednesday (3 + 6)
    /// % 7 = 2 days back; on a Sunday, 6 days back.
    /// </summary>
    private static readonly DateTime Monday = Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7));
    /// <summary>
    /// The last day of this month: the first of next month less one day.
    /// </summary>
    private static readonly DateTime MonthEnd = new DateTime(Today.Year, Today.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>
    /// The yyyy-MM-dd text form that TaskItem.DueDate stores.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

    [Fact]
    public void AddTask_ReadsEachDateAndRepeatWord()
    {
        var vm = new MainViewModel();
        var fifteenth = new DateTime(Today.Year, Today.Month, 15);
        // Each case gives an input line and the title, due date and rule it should produce. For
        // 毎週金 the offset (12 - DayOfWeek) % 7 is the number of days to the next Friday, counting
        // today: Wednesday gives 2, Friday 0, Saturday 6. 0230 is no real date, so that whole text
        // stays the title.
        var cases = new (string input, string title, DateTime? due, string? rule)[]
        {
            ("0502 資料作成", "資料作成", new DateTime(Today.Year, 5, 2), null),
            ("金 レビュー", "レビュー", Monday.AddDays(4), null),
            ("来週 企画書", "企画書", Monday.AddDays(7), null),
            ("今月末 報告", "報告", MonthEnd, null),
            ("月末 報告", "報告", MonthEnd, null),
            ("来月末 レビュー", "レビュー", new DateTime(Today.Year, Today.Month, 1).AddMonths(2).AddDays(-1), null),
            ("3d レビュー", "レビュー", Today.AddDays(3), null),
            ("2w 中間報告", "中間報告", Today.AddDays(14), null),
            ("毎日 日報", "日報", Today, "daily"),
            ("毎週金 週報", "週報", Today.AddDays((12 - (int)Today.DayOfWeek) % 7), "weekly:5"),
            ("毎月15 経費精算", "経費精算", fifteenth >= Today ? fifteenth : fifteenth.AddMonths(1), "monthly:15"),
            ("毎月末 月次報告", "月次報告", MonthEnd, "monthly:end"),
            ("資料まとめ #work", "資料まとめ", null, null),
            ("0230 資料", "0230 資料", null, null),
        };
        foreach (var (input, title, due, rule) in cases)
        {
            Add(vm, input);
            // Add leaves the new task selected, so SelectedTask is the case just added.
            var task = vm.SelectedTask!;
            // The expected category follows ClassifyCategory's week boundaries, with SOMEDAY when
            // there is no date.
            string category = due == null ? "SOMEDAY" : due <= Today ? "TODAY"
                : due < Monday.AddDays(7) ? "WEEK" : due < Monday.AddDays(14) ? "NEXT" : "SOMEDAY";
            Assert.Equal((title, due == null ? null : Day(due.Value), rule, category),
                (task.Title, task.DueDate, task.RepeatRule, task.Category));
        }
        // The tag is stored apart from the title.
        Assert.Equal("work", vm.Database.GetAllTasks().Single(t => t.Title == "資料まとめ").Tag);
        // Every case made a task, the undated ones included.
        Assert.Equal(cases.Length, vm.TotalCount);
    }

    [Fact]
    public void ClassifyCategory_WeekEndsOnSunday()
    {
        // Past dates fall into TODAY. Monday + 6 is this Sunday, which is WEEK unless today is
        // that Sunday. Monday + 7 to + 13 is NEXT, and + 14 onward is SOMEDAY.
        Assert.Equal("TODAY", DateParser.ClassifyCategory(Today.AddDays(-5)));
        Assert.Equal(Today.DayOfWeek == DayOfWeek.Sunday ? "TODAY" : "WEEK", DateParser.ClassifyCategory(Monday.AddDays(6)));
        Assert.Equal("NEXT", DateParser.ClassifyCategory(Monday.AddDays(7)));
        Assert.Equal("NEXT", DateParser.ClassifyCategory(Monday.AddDays(13)));
        Assert.Equal("SOMEDAY", DateParser.ClassifyCategory(Monday.AddDays(14)));
    }

    [Fact]
    public void CompletingRepeatTask_AddsNextOccurrence_AndDropsRuleFromDoneOne()
    {
        var vm = new MainViewModel();
        Add(vm, "毎日 日報");
        // Completing the daily task keeps it as a done copy without the rule and adds an open copy
        // due tomorrow.
        vm.ToggleSelectedCompleted();

        var tasks = vm.Database.GetAllTasks();
        var done = tasks.Single(t => t.IsCompleted);
        var next = tasks.Single(t => !t.IsCompleted);
        Assert.Null(done.RepeatRule);
        Assert.Equal((Day(Today.AddDays(1)), "daily", DateParser.ClassifyCategory(Today.AddDays(1))),
            (next.DueDate, next.RepeatRule, next.Category));

        // 完了を戻して再度完了しても次回は増えない
        Select(vm, "日報");
        while (!vm.SelectedTask!.IsCompleted) vm.MoveCursorDown();
        // Both tasks share the title, so the loop above moves on to the done one. Reopening it and
        // completing it again adds no third task; as asserted above, the done copy no longer has
        // the rule.
        vm.ToggleSelectedCompleted();
        vm.ToggleSelectedCompleted();
        Assert.Equal(2, vm.TotalCount);
    }

    [Theory]
    [InlineData("daily", -3, 0, 0, 1)]              // 期限切れは明日へ
    [InlineData("weekly:5", -30, 0, 0, 0)]          // 7日刻みで今日より後へ
    [InlineData("monthly:31", 0, 1, 31, 0)]         // 2月は月末に丸める
    [InlineData("monthly:end", 0, 2, 28, 0)]
    public void RepeatRules_StepPastToday(string rule, int dueOffset, int month, int day, int expectedOffset)
    {
        var vm = new MainViewModel();
        // Rows with month 0 are due relative to today. The others use a fixed day next year, so
        // the month rounding does not depend on today. For those rows, the 1st of month + 2 less
        // one day is the end of the following month: January 31 steps to February's last day, and
        // February 28 steps to March 31.
        var due = month == 0 ? Today.AddDays(dueOffset) : new DateTime(Today.Year + 1, month, day);
        // The task is inserted directly so the due date can be in the past. Reload shows it and
        // selects it as the only task before the toggle.
        vm.Database.Insert(new TaskItem { Title = "定例", Category = "TODAY", DueDate = Day(due), RepeatRule = rule });
        vm.Reload();
        vm.ToggleSelectedCompleted();

        // The single open task is the next occurrence.
        var next = DateTime.Parse(vm.Database.GetAllTasks().Single(t => !t.IsCompleted).DueDate!);
        // A date 30 days ago is not necessarily a Friday, so the check is only that the next date
        // keeps the due date's weekday and falls within the week after today.
        if (rule == "weekly:5")
            Assert.True(next > Today && next <= Today.AddDays(7) && next.DayOfWeek == due.DayOfWeek);
        else if (month == 0)
            Assert.Equal(Today.AddDays(expectedOffset), next);
        else
            Assert.Equal(new DateTime(Today.Year + 1, month + 2, 1).AddDays(-1), next);
    }

    [Fact]
    public void UnknownRepeatRule_AddsNothingAndKeepsRule()
    {
        var vm = new MainViewModel();
        // yearly is not a known rule. Single proves no second task was added, and the rule stays
        // on the task.
        vm.Database.Insert(new TaskItem { Title = "年次", Category = "TODAY", DueDate = Day(Today), RepeatRule = "yearly" });
        vm.Reload();
        vm.ToggleSelectedCompleted();
        Assert.Equal("yearly", vm.Database.GetAllTasks().Single().RepeatRule);
    }

    [Fact]
    public void Complete_ThenUndo_ReopensTask()
    {
        var vm = new MainViewModel();
        Add(vm, "今日やる");
        vm.ToggleSelectedCompleted();
        Assert.Equal(1, vm.DoneCount);

        // Undo returns the description of what it reversed and reopens the task.
        Assert.Equal("完了に変更: 今日やる", vm.Undo());
        Assert.False(vm.Database.GetAllTasks().Single().IsCompleted);
    }

    [Fact]
    public void Edit_ThenUndo_RestoresWholeTask()
    {
        var vm = new MainViewModel();
        Add(vm, "金 レビュー #work");
        // The note is set before the edit so the test can check that the edit keeps it.
        vm.CommitNote("メモ");
        // The edit text rebuilds the input form: the MMdd date, the title and the #tag.
        Assert.Equal(Monday.AddDays(4).ToString("MMdd") + " レビュー #work", vm.GetEditText());

        var result = new DateParser().Parse("来週 設計レビュー #home");
        var (title, tag) = tsk.Services.TagHelper.ExtractTag(result.Title);
        // The new text is parsed the same way as the input box, so 来週 files the task in NEXT.
        vm.CommitEdit(title, result.Category, Day(result.DueDate!.Value), tag);
        var edited = vm.SelectedTask!;
        Assert.Equal(("設計レビュー", "home", "NEXT", "メモ"), (edited.Title, edited.Tag, edited.Category, edited.Note));

        // Undo restores the title, tag and date from the snapshot, and the note is still there.
        vm.Undo();
        var back = vm.Database.GetAllTasks().Single();
        Assert.Equal(("レビュー", "work", Day(Monday.AddDays(4)), "メモ"), (back.Title, back.Tag, back.DueDate, back.Note));
    }

    [Fact]
    public void Delete_ThenUndo_PutsTaskBackUnderItsId()
    {
        var vm = new MainViewModel();
        Add(vm, "消すタスク");
        var id = vm.SelectedTask!.Id;
        // Deleting takes two steps; RequestDelete only raises the confirmation.
        vm.RequestDelete();
        Assert.True(vm.IsConfirmingDelete);
        vm.ConfirmDelete();
        Assert.Equal(0, vm.TotalCount);

        // Undo brings the task back under its original id.
        vm.Undo();
        Assert.Equal((id, "消すタスク"), (vm.SelectedTask!.Id, vm.SelectedTask.Title));
    }

    [Fact]
    public void CancelDelete_KeepsTask()
    {
        var vm = new MainViewModel();
        Add(vm, "残すタスク");
        vm.RequestDelete();
        // Cancelling closes the prompt and leaves the task stored.
        vm.CancelDelete();
        Assert.False(vm.IsConfirmingDelete);
        Assert.Equal(1, vm.TotalCount);
    }

    [Fact]
    public void Note_SetShownAndRemoved()
    {
        var vm = new MainViewModel();
        Add(vm, "メモ付き");
        // The note is stored trimmed, and ToggleMemoVisible adds a memo row under the task.
        vm.CommitNote("  詳細  ");
        vm.ToggleMemoVisible(vm.SelectedTask!.Id);
        Assert.Equal("詳細", vm.Rows.Single(r => r.Type == DisplayRow.RowType.Memo).MemoText);

        // A note of only spaces is stored as null. Its memo row disappears, and the selected note
        // reads as empty.
        vm.CommitNote("   ");
        Assert.Null(vm.Database.GetAllTasks().Single().Note);
        Assert.DoesNotContain(vm.Rows, r => r.Type == DisplayRow.RowType.Memo);
        Assert.Equal("", vm.GetSelectedNote());
    }

    [Fact]
    public void Reorder_ThenUndo_RestoresOrder_AndOrderIsStored()
    {
        var vm = new MainViewModel();
        // The tasks are added in order, so う is last and still selected.
        foreach (var t in new[] { "あ", "い", "う" }) Add(vm, t);

        // う swaps with い, and a fresh view model reads the same order, so the new order was saved.
        Assert.True(vm.MoveTaskUp());
        Assert.Equal(new[] { "あ", "う", "い" }, Titles(vm, "SOMEDAY"));
        Assert.Equal(new[] { "あ", "う", "い" }, Titles(new MainViewModel(), "SOMEDAY"));

        // The first task cannot move up and the last cannot move down; both calls return false.
        Select(vm, "あ");
        Assert.False(vm.MoveTaskUp());
        Select(vm, "い");
        Assert.False(vm.MoveTaskDown());

        // One Undo restores the whole earlier order.
        vm.Undo();
        Assert.Equal(new[] { "あ", "い", "う" }, Titles(vm, "SOMEDAY"));
    }

    [Fact]
    public void HideCompleted_HidesRowsButKeepsCounts()
    {
        var vm = new MainViewModel();
        Add(vm, "済み");
        vm.ToggleSelectedCompleted();
        Add(vm, "未了");

        // With completed rows hidden, the SOMEDAY count and header show only the visible task,
        // while DoneCount and TotalCount still count both tasks.
        vm.ToggleHideCompleted();
        Assert.Equal(new[] { "未了" }, Titles(vm, "SOMEDAY"));
        Assert.Equal(1, vm.CategoryCounts["SOMEDAY"]);
        Assert.Equal("SOMEDAY (1)", vm.Rows.Last(r => r.Type == DisplayRow.RowType.Header).ToDisplayString());
        Assert.Equal((1, 2), (vm.DoneCount, vm.TotalCount));
    }

    [Fact]
    public void Search_ByTextAndByTag()
    {
        var vm = new MainViewModel();
        Add(vm, "会議の準備 #Work");
        Add(vm, "会議室予約");
        Add(vm, "買い物 #home");

        // SearchFilter takes effect only on Reload. Plain text matches part of a title.
        vm.SearchFilter = "会議";
        vm.Reload();
        Assert.Equal(2, vm.MatchCount);
        Assert.Equal(new[] { "会議の準備", "会議室予約" }, Titles(vm, "SOMEDAY"));

        // #work finds the task that was added with #Work.
        vm.SearchFilter = "#work";
        vm.Reload();
        Assert.Equal(new[] { "会議の準備" }, Titles(vm, "SOMEDAY"));

        // ClearSearch reloads on its own and shows all three tasks again.
        vm.ClearSearch();
        Assert.Equal(3, Titles(vm, "SOMEDAY").Count);
    }

    [Fact]
    public void Sort_ByDateNameAndStatus()
    {
        var vm = new MainViewModel();
        // Inserted in the order c, b, a, which gives them sort orders 0, 1 and 2 in SOMEDAY.
        vm.Database.Insert(new TaskItem { Title = "c", Category = "SOMEDAY" });
        vm.Database.Insert(new TaskItem { Title = "b", Category = "SOMEDAY", DueDate = "2099-02-01", IsCompleted = true });
        vm.Database.Insert(new TaskItem { Title = "a", Category = "SOMEDAY", DueDate = "2099-03-01" });

        // By date, February comes before March and the undated task comes last.
        vm.SortMode = "date";
        vm.Reload();
        Assert.Equal(new[] { "b", "a", "c" }, Titles(vm, "SOMEDAY"));
        vm.SortMode = "name";
        vm.Reload();
        Assert.Equal(new[] { "a", "b", "c" }, Titles(vm, "SOMEDAY"));
        // By status, the open tasks come before the done one.
        vm.SortMode = "status";
        vm.Reload();
        Assert.Equal(new[] { "a", "c", "b" }, Titles(vm, "SOMEDAY"));
        // ClearSort reloads and returns the list to stored order.
        vm.ClearSort();
        Assert.Equal(new[] { "c", "b", "a" }, Titles(vm, "SOMEDAY"));
    }

    [Fact]
    public void Clear_ArchivesCompleted_UndoRestoreAndPurge()
    {
        var vm = new MainViewModel();
        foreach (var t in new[] { "一", "二", "三" }) Add(vm, t);
        Select(vm, "一"); vm.ToggleSelectedCompleted();
        Select(vm, "二"); vm.ToggleSelectedCompleted();

        // RequestClear counts the completed tasks it would archive before asking.
        vm.RequestClear();
        Assert.Equal(2, vm.ClearTargetCount);
        // Confirming archives them: they leave the list but stay in the table.
        vm.ConfirmClear();
        Assert.Equal(new[] { "三" }, Titles(vm, "SOMEDAY"));
        Assert.Equal(2, vm.Database.GetArchivedTasks().Count);

        // Undo brings both back and leaves the archive empty.
        vm.Undo();
        Assert.Equal(3, vm.TotalCount);
        Assert.Empty(vm.Database.GetArchivedTasks());

        vm.RequestClear();
        vm.ConfirmClear();
        // After a second clear, one archived task is restored. PurgeArchived then deletes only the
        // other, and TotalCount stays 2.
        vm.Database.Unarchive(vm.Database.GetArchivedTasks()[0].Id);
        vm.Reload();
        Assert.Equal(2, vm.TotalCount);
        Assert.Equal(1, vm.Database.PurgeArchived());
        Assert.Empty(vm.Database.GetArchivedTasks());
        Assert.Equal(2, vm.TotalCount);
    }

    [Fact]
    public void RequestClear_WithNothingCompleted_DoesNotAsk()
    {
        var vm = new MainViewModel();
        Add(vm, "未了");
        // With nothing completed, RequestClear does not open the prompt.
        vm.RequestClear();
        Assert.False(vm.IsConfirmingClear);
    }

    [Fact]
    public void Start_PromotesDatedTasksToNearerCategory()
    {
        // Tasks are inserted with the categories given here, without classification. The next
        // MainViewModel promotes them when it is created.
        var db = new MainViewModel().Database;
        db.Insert(new TaskItem { Title = "昇格", Category = "SOMEDAY", DueDate = Day(Today) });
        db.Insert(new TaskItem { Title = "来週分", Category = "SOMEDAY", DueDate = Day(Monday.AddDays(7)) });
        db.Insert(new TaskItem { Title = "日付なし", Category = "WEEK" });
        db.Insert(new TaskItem { Title = "既に近い", Category = "TODAY", DueDate = Day(Monday.AddDays(20)) });
        db.Insert(new TaskItem { Title = "完了済み", Category = "SOMEDAY", DueDate = Day(Today), IsCompleted = true });

        var vm = new MainViewModel();
        // Two tasks move: 昇格, due today, to TODAY, and 来週分 to NEXT. The undated, already nearer
        // and completed tasks stay where they are.
        Assert.Equal(2, vm.LastPromotedCount);
        var byTitle = vm.Database.GetAllTasks().ToDictionary(t => t.Title, t => t.Category);
        Assert.Equal(("TODAY", "NEXT", "WEEK", "TODAY", "SOMEDAY"),
            (byTitle["昇格"], byTitle["来週分"], byTitle["日付なし"], byTitle["既に近い"], byTitle["完了済み"]));
        // A second pass finds nothing left to move.
        Assert.Equal(0, vm.PromoteAndReload());
    }

    [Fact]
    public void Overdue_CountsOpenPastDueTasksOnly()
    {
        var vm = new MainViewModel();
        vm.Database.Insert(new TaskItem { Title = "遅れ", Category = "TODAY", DueDate = Day(Today.AddDays(-2)) });
        vm.Database.Insert(new TaskItem { Title = "今日", Category = "TODAY", DueDate = Day(Today) });
        vm.Database.Insert(new TaskItem { Title = "済み", Category = "TODAY", DueDate = Day(Today.AddDays(-2)), IsCompleted = true });
        vm.Reload();

        // Only the open task due two days ago counts. A task due today is not overdue, and a done
        // task never is.
        Assert.Equal(1, vm.OverdueCount);
        var late = vm.Rows.Single(r => r.Type == DisplayRow.RowType.Task && r.Task!.Title == "遅れ");
        Assert.True(late.IsOverdue);
        Assert.Equal(2, late.Task!.OverdueDays);
    }

    [Fact]
    public void Cursor_SkipsHeadersAndMemos_AndTabJumpsCategory()
    {
        var vm = new MainViewModel();
        // 毎日 files the first task in TODAY with a date; the second task has none and goes to
        // SOMEDAY.
        Add(vm, "毎日 今日の分");
        Add(vm, "いつかの分");
        Select(vm, "今日の分");
        vm.CommitNote("メモ");
        vm.ToggleMemoVisible(vm.SelectedTask!.Id);

        // Moving down skips the memo row and the SOMEDAY header and reaches the next task.
        Assert.True(vm.MoveCursorDown());
        Assert.Equal("いつかの分", vm.SelectedTask!.Title);
        // At the last task there is nowhere to move, so the call returns false.
        Assert.False(vm.MoveCursorDown());
        // From the last category, the jump lands on the task in TODAY.
        Assert.True(vm.JumpToNextCategory());
        Assert.Equal("今日の分", vm.SelectedTask!.Title);
    }
}
