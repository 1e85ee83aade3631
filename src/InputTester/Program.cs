/*
 * Registers the app's name, short id and version, then runs it with a factory building MainWindow
 * from the --demo flag and --layout option.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.InputTester
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Keyboard & Mouse Tester", "input", "1.0");
            return KitProgram.Run(args, a => new MainWindow(KitProgram.HasFlag(a, "--demo"),
                                                             KitProgram.Option(a, "--layout")));
        }
    }
}
