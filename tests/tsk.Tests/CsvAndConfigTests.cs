/*
 * CSV export and import, settings and tag colours, through CsvService and ConfigService as
 * MainWindow calls them, and the tag split that task input goes through.
 */
using System.Text;
using tsk.Models;
using tsk.Services;
using tsk.ViewModels;

namespace tsk.Tests;

/// <summary>
/// Each test runs in the fresh folder that AppDataTest sets up, so ConfigService and the database
/// start empty.
/// </summary>
public class CsvAndConfigTests : AppDataTest
{
    [Fact]
    public void Export_ThenImportIntoNewStore_ThenAgainSkipsEveryRow()
    {
        var vm = new MainViewModel();
        Add(vm, "0502 資料作成");
        // The first word here is not a date word, so the whole text with its quotes and comma
        // becomes the title, which puts CSV quoting through the round trip.
        Add(vm, "\"引用\", カンマ");
        // Add leaves the new task selected, so this completes the task just added.
        vm.ToggleSelectedCompleted();
        Add(vm, "いつか読む");

        var name = new CsvService(vm.Database).Export();
        // Export returns only a file name. The file sits in the tsk folder under the current
        // XDG_CONFIG_HOME, so the path must be built before the switch below.
        var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "tsk", name);
        Assert.Equal($"tsk_{DateTime.Today:yyyyMMdd}.csv", name);

        // A new empty folder means the next MainViewModel opens an empty database, while path
        // still names the exported file in the old folder.
        UseNewAppData();
        var fresh = new MainViewModel();
        var csv = new CsvService(fresh.Database);
        // The first import adds all three rows. The second adds none and counts all three in the
        // second value.
        Assert.Equal((3, 0), csv.Import(path));
        Assert.Equal((0, 3), csv.Import(path));

        var imported = fresh.Database.GetAllTasks().ToDictionary(t => t.Title);
        // The exported MMdd date comes back with the current year.
        Assert.Equal($"{DateTime.Today.Year}-05-02", imported["資料作成"].DueDate);
        Assert.True(imported["\"引用\", カンマ"].IsCompleted);
        Assert.Equal(("SOMEDAY", null), (imported["いつか読む"].Category, imported["いつか読む"].DueDate));
    }

    [Fact]
    public void Import_MapsLabels_AndDropsImpossibleDatesAndShortRows()
    {
        var vm = new MainViewModel();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // The rows are: an impossible 0230 date, a dated WEEK row, a two-field row, an empty line,
        // an unknown label with no date, and a repeat of the WEEK row.
        File.WriteAllText(path, "日付,カテゴリ,状態,タイトル\n0230,今日,完了,二月三十日\n1231,今週,未完了,年末\n短い,行\n\n----,謎,未完了,不明\n1231,今週,未完了,年末\n", Encoding.UTF8);

        // Three rows are added and the repeat is counted in the second value. The short row and
        // the empty line count toward neither value.
        Assert.Equal((3, 1), new CsvService(vm.Database).Import(path));
        var t = vm.Database.GetAllTasks().ToDictionary(x => x.Title);
        // The impossible date is dropped, but the label and the done state are kept.
        Assert.Equal(("TODAY", null, true), (t["二月三十日"].Category, t["二月三十日"].DueDate, t["二月三十日"].IsCompleted));
        // The category comes from the label, not from the date.
        Assert.Equal(("WEEK", $"{DateTime.Today.Year}-12-31"), (t["年末"].Category, t["年末"].DueDate));
        Assert.Equal("SOMEDAY", t["不明"].Category);
        // A missing file gives (0, 0) rather than throwing.
        Assert.Equal((0, 0), new CsvService(vm.Database).Import(path + ".missing"));
        File.Delete(path);
    }

    [Fact]
    public void ConfigSetters_ClampAndPersist()
    {
        var config = new ConfigService();
        // An opacity below the range is raised to 50.
        config.SetOpacity(30);
        Assert.Equal(50, config.Config.Opacity);
        config.SetOpacity(120);
        config.SetFontSize(30);
        // Out-of-range values are clamped: opacity 120 to 100, font size 30 to 24, 25:70 to 23:59,
        // and hour -1 to 0.
        config.SetTodayReminder(25, 70);
        config.SetWeekReminder(-1, 30);
        config.SetWeekReminderDay(ConfigService.JapaneseToDayString("水曜")!);
        config.SetAutoStart(true);

        // A second ConfigService reads the file back, which shows that each setter saved its
        // value.
        var reloaded = new ConfigService();
        var c = reloaded.Config;
        Assert.Equal((100, 24, 23, 59, 0, 30, true), (c.Opacity, c.FontSize, c.TodayReminderHour, c.TodayReminderMinute, c.WeekReminderHour, c.WeekReminderMinute, c.AutoStart));
        Assert.Equal((DayOfWeek.Wednesday, "水曜"), (reloaded.GetWeekReminderDayOfWeek(), reloaded.GetWeekReminderDayJapanese()));
    }

    [Fact]
    public void WeekdayNames_UnknownIsRejectedOrFallsBackToFriday()
    {
        // A bare day character and both the 曜日 and 曜 forms are accepted; other spellings give
        // null.
        Assert.Equal(new[] { "Sunday", "Monday", "Tuesday" }, new[] { "日", "月曜日", "火曜" }.Select(ConfigService.JapaneseToDayString));
        Assert.Null(ConfigService.JapaneseToDayString("金よう"));

        var config = new ConfigService();
        // An unrecognised English day name leaves the week reminder on Friday.
        config.SetWeekReminderDay("Funday");
        Assert.Equal((DayOfWeek.Friday, "金曜"), (config.GetWeekReminderDayOfWeek(), config.GetWeekReminderDayJapanese()));
    }

    [Fact]
    public void BrokenConfigFile_GivesDefaults()
    {
        var dir = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "tsk");
        // A fresh folder has no tsk subfolder yet, so it is created before the broken file is
        // written.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");
        // Unreadable JSON gives the defaults, opacity 85 and the Green theme.
        Assert.Equal((85, "Green"), (new ConfigService().Config.Opacity, new ConfigService().Config.Theme));
    }

    [Fact]
    public void TagColours_RegisterSetFallBackAndRemove()
    {
        var config = new ConfigService();
        // A null tag gets the grey fallback, and no tags are registered at first.
        Assert.Equal((170, 170, 170), ToInts(config.GetTagColor(null)));
        Assert.Empty(config.GetAllTags());

        // Asking for an unseen tag's colour name registers the tag, which is why work appears in
        // the list below.
        Assert.Equal("グレー", config.GetTagColorName("work"));
        config.SetTagColor("home", "シアン");
        // A new ConfigService lists both tags, so both the registration and SetTagColor were
        // saved.
        Assert.Equal(new[] { "home", "work" }, new ConfigService().GetAllTags());
        Assert.Equal((100, 220, 220), ToInts(config.GetTagColor("home")));

        // An unrecognised colour name makes GetTagColor return the grey fallback.
        config.SetTagColor("home", "虹色");
        Assert.Equal((170, 170, 170), ToInts(config.GetTagColor("home")));
        config.RemoveTagColor("home");
        Assert.Equal(new[] { "work" }, config.GetAllTags());
    }

    /// <summary>
    /// Converts the bytes to ints so the tuple types match the int literals in Assert.Equal.
    /// </summary>
    private static (int, int, int) ToInts((byte R, byte G, byte B) c) => (c.R, c.G, c.B);

    [Theory]
    [InlineData("buy milk #home", "buy milk", "home")]
    [InlineData("#a 資料 #a", "資料", "a")]       // 最後の # だけがタグ、同じ #タグ は全部消える
    [InlineData("abc #", "abc #", null)]
    [InlineData("報告 #work 追記", "報告  追記", "work")]
    public void ExtractTag_TakesLastHashWord(string input, string text, string? tag)
    {
        // Only the last #word becomes the tag, and every copy of it is removed. A bare # stays as
        // text, and removing a tag from the middle leaves both spaces around it.
        Assert.Equal((text, tag), TagHelper.ExtractTag(input));
    }
}
