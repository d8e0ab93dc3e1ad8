/*
 * Base for tests that touch the per-user folder: each test gets a fresh, existing temporary
 * folder as ApplicationData (XDG_CONFIG_HOME on Linux). That setting is process-wide, so tests
 * run one at a time. Add and Select drive MainViewModel the way MainWindow does.
 */
using Microsoft.Data.Sqlite;
using tsk.Parsers;
using tsk.Services;
using tsk.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tsk.Tests;

public abstract class AppDataTest : IDisposable
{
    private readonly List<string> _folders = new();

    protected AppDataTest() => UseNewAppData();

    /// <summary>ApplicationData を新しい空フォルダに向け、その tsk フォルダを返す</summary>
    protected string UseNewAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tsk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        _folders.Add(dir);
        return Path.Combine(dir, "tsk");
    }

    /// <summary>入力欄の Enter と同じ手順でタスクを追加</summary>
    protected static void Add(MainViewModel vm, string text)
    {
        var result = new DateParser().Parse(text);
        var (title, tag) = TagHelper.ExtractTag(result.Title);
        vm.AddTask(title, result.Category, result.DueDate?.ToString("yyyy-MM-dd"), result.RepeatRule, tag);
    }

    /// <summary>行クリックと同じくカーソルを1行ずつ動かして選択</summary>
    protected static void Select(MainViewModel vm, string title)
    {
        while (vm.MoveCursorUp()) { }
        while (vm.SelectedTask!.Title != title)
            Assert.True(vm.MoveCursorDown(), "not found: " + title);
    }

    protected static List<string> Titles(MainViewModel vm, string category) =>
        vm.Rows.Where(r => r.Task != null && r.Type == tsk.Models.DisplayRow.RowType.Task && r.Task.Category == category)
            .Select(r => r.Task!.Title).ToList();

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var dir in _folders)
            Directory.Delete(dir, true);
    }
}
