/*
 * Starts the WPF app: applies the saved palette before creating any window, reports UI-thread
 * exceptions in a message box, then runs the main window.
 */
using System;
using System.Windows;
using Microsoft.Win32;

public class Program
{
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;

        string savedMode = Theme.LoadMode();
        // Any saved mode other than light or auto yields the dark palette.
        bool light = savedMode == "light" ||
                     (savedMode == "auto" && Theme.SystemIsLight());
        Theme.ApplyPalette(light);

        app.DispatcherUnhandledException += (s, e) =>
        {
            MessageBox.Show("发生错误：\n" + e.Exception.Message,
                "Sylvaの工具箱", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };

        var win = new MainWindow();
        app.Run(win);
    }
}
