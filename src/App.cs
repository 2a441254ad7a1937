using System;
using System.Windows;

namespace CopyTradeMonitor
{
    /// <summary>
    /// The program's entry point: one window, and the program ends when it closes.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        static void Main()
        {
            var app = new App();
            app.Run(new MainWindow());
        }
    }
}
