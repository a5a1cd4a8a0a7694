using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Cursormote.Bridge;
using Cursormote.Services;
using Microsoft.Toolkit.Uwp.Notifications;
using Xunit;

namespace Cursormote.Tests;

/// <summary>
/// One run of the program: MainForm on a UI thread as Program.Main runs it, the page's messages fed to the
/// WebView2 stand-in's standard input and its output read back; the saved settings are restored at the end.
/// </summary>
public sealed class RunningApp : IDisposable
{
    private readonly PageInput _input = new();
    private readonly Output _output = new();
    /// <summary>
    /// Kept so Dispose can put the real console back.
    /// </summary>
    private readonly TextReader _consoleIn = Console.In;
    private readonly TextWriter _consoleOut = Console.Out;
    private readonly SavedSettings _settings = new();
    private readonly ManualResetEventSlim _ended = new();
    private MainForm? _form;
    private SynchronizationContext? _ui;

    public RunningApp(Func<MainForm> createForm)
    {
        // The program reads page messages from standard input and writes page calls to standard
        // output.
        Console.SetIn(_input);
        Console.SetOut(_output);
        var shown = new ManualResetEventSlim();
        Runs.Add(() =>
        {
            SynchronizationContext.SetSynchronizationContext(null); // as at a process's start: WinForms installs its own
            _form = createForm();
            // Read after createForm, which installs WinForms' context on this thread.
            _ui = SynchronizationContext.Current;
            _form.Shown += (_, _) => shown.Set();
            Application.Run(_form);
            _form.Dispose();
            _ended.Set();
        });
        // Waits for Shown so tests never act on a form whose loop has not started.
        Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "the main window did not show");
    }

    // Mono's WinForms keeps to the first thread that runs a message loop: every run takes its turn on that one.
    private static readonly BlockingCollection<Action> Runs = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var runs = new BlockingCollection<Action>();
        var ui = new Thread(() =>
        {
            foreach (var run in runs.GetConsumingEnumerable())
                run();
        }) { IsBackground = true };
        // WinForms needs an STA thread; the thread is a background one so it never keeps the test
        // process alive.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return runs;
    }

    public MainForm Form => _form!;

    public void PostFromPage(string json) => _input.Lines.Add(json);

    public int Count(string text)
    {
        var output = _output.ToString();
        var count = 0;
        // Resumes at i + 1, so overlapping matches count: "aa" in "aaa" counts 2.
        for (var i = output.IndexOf(text, StringComparison.Ordinal); i >= 0; i = output.IndexOf(text, i + 1, StringComparison.Ordinal))
            count++;
        return count;
    }

    public void WaitForOutput(string text) =>
        RelayFixture.WaitFor(() => Count(text) > 0, $"{text} in the program's output:\n{_output}");

    /// <summary>
    /// Send waits until the action has run on the UI thread, so it blocks while a modal dialog
    /// opened by the action is open.
    /// </summary>
    public T OnUi<T>(Func<T> action)
    {
        T result = default!;
        _ui!.Send(_ => result = action(), null);
        return result;
    }

    /// <summary>
    /// Post returns at once, so a click that opens a modal dialog cannot hang the test.
    /// </summary>
    public void Click(Control root, string buttonText) =>
        _ui!.Post(_ => Find<Button>(root).First(b => b.Text == buttonText).PerformClick(), null);

    /// <summary>
    /// Depth first, each control before its children.
    /// </summary>
    public static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => c is T t ? new[] { t }.Concat(Find<T>(c)) : Find<T>(c));

    public void Dispose()
    {
        // Ends Application.Run on the UI thread; waits at most 10 seconds for the form to be
        // disposed.
        _ui!.Post(_ => Application.ExitThread(), null);
        _ended.Wait(TimeSpan.FromSeconds(10));
        // The bridge is one instance per process, so it is disconnected here or the next run would
        // start connected.
        BridgeConnectionManager.Instance.Disconnect();
        // Ends the page input, so the program's next ReadLine gives null.
        _input.Lines.CompleteAdding();
        Console.SetIn(_consoleIn);
        Console.SetOut(_consoleOut);
        // Each run is a process of its own: forget this run's handlers of process-wide events.
        typeof(ToastNotificationManagerCompat).GetField("OnActivated", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        typeof(AppVisibility).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        _settings.Dispose();
    }

    private sealed class PageInput : TextReader
    {
        public BlockingCollection<string> Lines { get; } = new();

        public override string? ReadLine()
        {
            try
            {
                // Blocks until a line arrives; once adding is complete and the queue is empty,
                // Take throws and ReadLine reports end of input.
                return Lines.Take();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    private sealed class Output : TextWriter
    {
        private readonly StringBuilder _text = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // Locked because the program writes from several threads while the test reads.
            lock (_text) _text.Append(value);
        }

        public override void Write(string? value)
        {
            lock (_text) _text.Append(value);
        }

        public override string ToString()
        {
            lock (_text) return _text.ToString();
        }
    }
}

/// <summary>Keeps the user's settings.json as it was before a test that saves a paired host.</summary>
public sealed class SavedSettings : IDisposable
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cursormote", "settings.json");

    /// <summary>
    /// Read when the object is made; null means no file existed, so Dispose deletes the one the
    /// test wrote.
    /// </summary>
    private readonly string? _before = File.Exists(Path) ? File.ReadAllText(Path) : null;

    public void Dispose()
    {
        if (_before is null)
            File.Delete(Path);
        else
            File.WriteAllText(Path, _before);
    }
}
