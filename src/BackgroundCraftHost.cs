/*
 * Hosts a crafting view in a WPF window and answers a local named-pipe client with one
 * newline-terminated JSON request per connection. Serve accepts connections in a loop and reads a
 * bounded line. It runs validation and the command on the view's dispatcher, then writes back one
 * JSON line holding ok plus either value or error. RunMain and Run each create a per-session pipe
 * name and folder and hook window events that log to events.log and, depending on the event, stop
 * serving. Each writes ready.json once loaded, blocks in app.Run until the window closes, then
 * waits for the serve loop to finish.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LineageStatusMonitor;

internal static class BackgroundCraftHost
{
    /// <summary>
    /// Accepts only a JSON object of at most 2048 characters whose keys are "op" and optionally
    /// "value". op must be a string from the allowed list, and value, when present, must be a
    /// string of at most 100 characters; apply then receives op and value, or null when value is
    /// absent. Each rejection is an ArgumentException whose message becomes the client's error
    /// code, while malformed JSON surfaces as JsonException from Parse.
    /// </summary>
    internal static object ParseAndApply(string line, Func<string, string?, object> apply)
    {
        if (line == null || line.Length > 2048) throw new ArgumentException("REQUEST_TOO_LARGE");
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("INVALID_REQUEST");
        var properties = root.EnumerateObject().ToArray();
        // Rejecting repeated keys keeps a request from carrying two different op or value entries.
        if (properties.Select(p => p.Name).Distinct().Count() != properties.Length ||
            properties.Any(p => p.Name != "op" && p.Name != "value"))
            throw new ArgumentException("INVALID_FIELDS");
        if (!root.TryGetProperty("op", out var opElement) || opElement.ValueKind != JsonValueKind.String)
            throw new ArgumentException("INVALID_OPERATION");
        var operation = opElement.GetString()!;
        string[] allowed = ["observe", "search", "quantity", "select", "basic", "tree"];
        if (!allowed.Contains(operation)) throw new ArgumentException("UNSUPPORTED_OPERATION");
        string? value = null;
        if (root.TryGetProperty("value", out var valueElement))
        {
            // A JSON null here is rejected as well, so value is null only when the key is missing.
            if (valueElement.ValueKind != JsonValueKind.String) throw new ArgumentException("INVALID_VALUE");
            value = valueElement.GetString();
        }
        if (value != null && value.Length > 100) throw new ArgumentException("INVALID_VALUE");
        return apply(operation, value);
    }

    /// <summary>
    /// Reads one character at a time so nothing past the newline is consumed, and the buffer never
    /// exceeds 2048 characters. For example, 2048 characters followed by '\n' are returned, but a
    /// 2049th non-newline character throws. A stream that ends before any newline throws
    /// INCOMPLETE_REQUEST.
    /// </summary>
    private static async Task<string> ReadBounded(StreamReader reader, CancellationToken token)
    {
        var text = new StringBuilder();
        var character = new char[1];
        while (true)
        {
            if (await reader.ReadAsync(character.AsMemory(), token) == 0) throw new IOException("INCOMPLETE_REQUEST");
            if (character[0] == '\n') return text.ToString();
            if (text.Length >= 2048) throw new IOException("REQUEST_TOO_LARGE");
            text.Append(character[0]);
        }
    }

    /// <summary>
    /// Serves one connection at a time, limited to the current user, and handles exactly one
    /// request per connection. The optional allowed predicate is checked on the UI thread before
    /// each command. Only cancelling the outer token ends the loop; a timed-out or broken
    /// connection is dropped and a fresh pipe is created.
    /// </summary>
    private static async Task Serve(string pipeName, CraftingView view, CancellationToken token,
        Func<bool>? allowed = null)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token);
                // This eight-second budget covers reading the request, running it on the
                // dispatcher and writing the reply.
                using var request = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, request.Token);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                object response;
                string? line;
                try
                {
                    line = await ReadBounded(reader, linked.Token);
                    response = new
                    {
                        ok = true,
                        value = await view.Dispatcher.InvokeAsync(() =>
                        {
                            // Runs on the dispatcher, so the window state read by the predicate is
                            // read on the UI thread. A paused session is reported to the client
                            // like a validation error.
                            if (allowed != null && !allowed())
                                throw new ArgumentException("BACKGROUND_SESSION_PAUSED");
                            return ParseAndApply(line, view.BackgroundCraftCommand);
                        }, DispatcherPriority.Send, linked.Token).Task.WaitAsync(linked.Token)
                    };
                }
                catch (ArgumentException exception)
                {
                    response = new { ok = false, error = exception.Message };
                }
                catch (JsonException)
                {
                    response = new { ok = false, error = "INVALID_JSON" };
                }
                // The reply is written under the same linked token, so a client that stops reading
                // cannot hold the pipe past the deadline.
                await writer.WriteLineAsync(JsonSerializer.Serialize(response).AsMemory(), linked.Token);
            }
            catch (OperationCanceledException)
            {
                // A per-request timeout only abandons this connection; the loop continues unless
                // the host itself was cancelled.
                if (token.IsCancellationRequested) break;
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Hosts the view inside MainWindow; isolated mode uses fresh Settings, a session-local
    /// crafting-user.json and a four-minute auto-close. Any activation, keyboard focus, key press
    /// or mouse press logs its reason and cancels serving, yet the window stays open. Requests are
    /// also refused while the window is active or the view is no longer current.
    /// </summary>
    internal static void RunMain(Application app, bool isolated)
    {
        // The process id plus a random GUID give a name unique per launch, used both as the pipe
        // name and as the folder name.
        var session = "LineageCraft-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(AppContext.BaseDirectory, "automation", session);
        Directory.CreateDirectory(folder);
        var window = isolated ? new MainWindow(new Settings(), true) : new MainWindow();
        window.ShowActivated = false;
        var view = window.OpenBackgroundCraft(isolated ? Path.Combine(folder, "crafting-user.json") : null);
        var cancel = new CancellationTokenSource();
        Action<string> pause = reason =>
        {
            File.AppendAllText(Path.Combine(folder, "events.log"), reason + "\n");
            cancel.Cancel();
        };
        window.Activated += (_, _) => pause("activated");
        window.PreviewGotKeyboardFocus += (_, _) => pause("keyboard_focus");
        window.PreviewKeyDown += (_, _) => pause("input_interrupted");
        window.PreviewMouseDown += (_, _) => pause("input_interrupted");
        window.Closed += (_, _) => cancel.Cancel();
        var serve = Serve(session, view, cancel.Token, () => !window.IsActive && window.IsBackgroundCraftCurrent(view));
        window.Loaded += (_, _) => File.WriteAllText(Path.Combine(folder, "ready.json"),
            JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId,
                pipe = session,
                title = window.Title,
                interactive = isolated,
                active = true,
                mode = "main",
                automationReady = true
            }));
        DispatcherTimer? timeout = null;
        if (isolated)
        {
            timeout = new DispatcherTimer { Interval = TimeSpan.FromMinutes(4) };
            timeout.Tick += (_, _) =>
            {
                timeout.Stop();
                window.Close();
            };
            timeout.Start();
        }
        // app.Run blocks until the window closes, with the serve loop running on the dispatcher
        // meanwhile.
        app.Run(window);
        // Cancels and then blocks until the loop exits, so the pipe is released before the method
        // returns.
        cancel.Cancel();
        try { serve.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { cancel.Dispose(); }
    }

    /// <summary>
    /// Wraps a new CraftingView with a session-local user file in a plain window, kept off the
    /// taskbar near the top-left of the virtual screen. Activation and focus are only logged, but a
    /// key or mouse press logs and closes the window, and Closed then cancels serving. There is no
    /// pause predicate, and the window always closes after four minutes.
    /// </summary>
    internal static void Run(Application app)
    {
        var session = "LineageCraft-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(AppContext.BaseDirectory, "automation", session);
        Directory.CreateDirectory(folder);
        var view = new CraftingView(null, Path.Combine(folder, "crafting-user.json"));
        var window = new Window
        {
            Title = "天堂工具箱背景操作（隔離驗證）",
            Content = view,
            Width = 1100,
            Height = 820,
            ShowActivated = false,
            ShowInTaskbar = false,
            Left = SystemParameters.VirtualScreenLeft + 30,
            Top = SystemParameters.VirtualScreenTop + 40,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        var cancel = new CancellationTokenSource();
        window.Activated += (_, _) => File.AppendAllText(Path.Combine(folder, "events.log"), "activated\n");
        window.PreviewGotKeyboardFocus += (_, _) =>
            File.AppendAllText(Path.Combine(folder, "events.log"), "keyboard_focus\n");
        window.PreviewKeyDown += (_, _) =>
        {
            File.AppendAllText(Path.Combine(folder, "events.log"), "input_interrupted\n");
            window.Close();
        };
        window.PreviewMouseDown += (_, _) =>
        {
            File.AppendAllText(Path.Combine(folder, "events.log"), "input_interrupted\n");
            window.Close();
        };
        window.Closed += (_, _) => cancel.Cancel();
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromMinutes(4) };
        timeout.Tick += (_, _) =>
        {
            timeout.Stop();
            window.Close();
        };
        timeout.Start();
        var serve = Serve(session, view, cancel.Token);
        window.Loaded += (_, _) => File.WriteAllText(Path.Combine(folder, "ready.json"),
            JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId,
                pipe = session,
                title = window.Title,
                interactive = true,
                active = true
            }));
        app.Run(window);
        cancel.Cancel();
        try { serve.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { cancel.Dispose(); }
    }
}
