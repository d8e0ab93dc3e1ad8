/*
 * The start of tsk: App.xaml opens MainWindow and holds the TerminalFont resource. A click on a
 * reminder toast (action=open) brings the window back the same way the tray menu does.
 */
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;

namespace tsk;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // トーストのクリックは別スレッドで届くので、UIスレッドで復元する
        ToastNotificationManagerCompat.OnActivated += args =>
        {
            if (ToastArguments.Parse(args.Argument).Contains("action", "open"))
                Dispatcher.Invoke(() => (MainWindow as tsk.MainWindow)?.RestoreFromTray());
        };
    }
}
