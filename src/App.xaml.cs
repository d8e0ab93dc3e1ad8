/*
 * The start of tsk: App.xaml opens MainWindow and holds the TerminalFont resource.
 */
using System.Windows;

namespace tsk;

public partial class App : Application
{
}
