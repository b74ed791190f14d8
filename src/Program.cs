/*
 * Chooses what the process does from its command-line arguments. A leading "--updated-launch
 * <nonce>" pair is checked and removed, and it arms a readiness file that is written once the
 * visible main window loads. The remaining arguments select a background-craft mode, a mockup
 * render, or the normal MainWindow run. Startup and dispatcher failures in the normal run go to
 * Report. AppVersion supplies a version string, preferring the informational version.
 */
using System;
using System.Reflection;
using System.Windows;
using System.IO;

namespace LineageStatusMonitor;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        string? updateReadyNonce = null;
        // The nonce must be a 32-digit hex GUID ("N" format); a malformed one sets exit code 1
        // before any Application exists.
        if (args is { Length: >= 2 } && args[0] == "--updated-launch")
        {
            if (!Guid.TryParseExact(args[1], "N", out _))
            {
                Environment.ExitCode = 1;
                return;
            }
            updateReadyNonce = args[1];
            // Dropping the two consumed arguments lets the checks below see a normal launch, e.g.
            // "--updated-launch <nonce> --render-mockup a b" becomes a three-element mockup call.
            var stripped = new string[args.Length - 2];
            Array.Copy(args, 2, stripped, 0, stripped.Length);
            args = stripped;
        }

        var app = new Application();
        if (updateReadyNonce is not null)
        {
            string nonce = updateReadyNonce;
            // A class handler sees Loaded for every Window, so the filter keeps only the app's
            // MainWindow once it is visible.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window window || !ReferenceEquals(window, app.MainWindow) || !window.IsVisible)
                    return;
                // Write errors are swallowed so the readiness file cannot break window loading.
                try
                {
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update-ready-" + nonce + ".json"),
                        System.Text.Json.JsonSerializer.Serialize(new
                        {
                            pid = Environment.ProcessId,
                            visible = window.IsVisible,
                            version = UpdateChecker.Current.ToString(3)
                        }));
                }
                catch { }
            }));
        }
        // Background modes require exactly one argument; only the "-validation" variant passes
        // true to RunMain.
        if (args is { Length: 1 } && (args[0] == "--background-craft"
                                      || args[0] == "--background-craft-main"
                                      || args[0] == "--background-craft-main-validation"))
        {
            try
            {
                GameTheme.Install();
                if (args[0] == "--background-craft")
                    BackgroundCraftHost.Run(app);
                else
                    BackgroundCraftHost.RunMain(app, args[0] == "--background-craft-main-validation");
            }
            catch (Exception ex)
            {
                // The error goes beside the executable; a failed write is ignored, and exit code 1
                // still signals failure.
                try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "background-craft-error.log"), ex.ToString()); }
                catch { }
                Environment.ExitCode = 1;
            }
            return;
        }

        if (args is { Length: 3 } && args[0] == "--render-mockup")
        {
            try
            {
                GameTheme.Install();
                MockupRenderer.Render(args[1], args[2]);
            }
            catch (Exception ex)
            {
                // The error file is named from the output path, e.g. "out.png" gives
                // "out.png.error.txt".
                try { File.WriteAllText(args[2] + ".error.txt", ex.ToString()); } catch { }
                Environment.Exit(1);
            }
            return;
        }
        app.DispatcherUnhandledException += (_, e) =>
        {
            Report(e.Exception);
            // Marking the exception handled stops WPF's default crash, and the app then shuts down
            // with exit code 1.
            e.Handled = true; app.Shutdown(1);
        };
        try
        {
            GameTheme.Install();
            app.Run(new MainWindow());
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private static void Report(Exception ex)
    {
        // Creating the directory first lets the first error be logged on a fresh install. The
        // message box is shown even if logging fails.
        var path = Path.Combine(Storage.DirectoryPath, "error.log");
        try
        {
            Directory.CreateDirectory(Storage.DirectoryPath);
            File.AppendAllText(path, $"{DateTime.Now}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch { }
        MessageBox.Show($"啟動或執行失敗：{ex.Message}\n\n錯誤記錄：{path}", "Lineage Status Monitor");
    }
}

public static class AppVersion
{
    public static string Current
    {
        get
        {
            var attribute = typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attribute is null || string.IsNullOrWhiteSpace(attribute.InformationalVersion))
                return typeof(AppVersion).Assembly.GetName().Version!.ToString();
            return attribute.InformationalVersion;
        }
    }
}
