// Stand-in for Windows toasts (Microsoft.Toolkit.Uwp.Notifications): the Windows notification platform does not
// run here. Show opens a small top-most window at the screen's top-right corner with the toast's texts and
// buttons (and writes them to standard output); a button click raises ToastNotificationManagerCompat.OnActivated
// with that button's arguments; History.Remove(tag, group) closes the matching windows, from any thread.
namespace Microsoft.Toolkit.Uwp.Notifications;

public sealed class ToastNotification
{
    public string Tag { get; set; } = "";
    public string Group { get; set; } = "";
}

public sealed class ToastNotificationActivatedEventArgsCompat
{
    /// <summary>
    /// The toolkit's activation arguments also carry UserInput, the values typed into the toast's
    /// input fields; this stub offers Argument only.
    /// </summary>
    public string Argument { get; init; } = "";
}

public sealed class ToastArguments
{
    private readonly Dictionary<string, string> _values = new();

    public ToastArguments Add(string key, string value)
    {
        _values[key] = value;
        return this;
    }

    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);

    public static ToastArguments Parse(string text)
    {
        var args = new ToastArguments();
        foreach (var pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            // A pair without '=' or with an empty key is dropped here, while the toolkit's parser
            // keeps a key that has no value.
            if (idx > 0)
                args.Add(Uri.UnescapeDataString(pair.Substring(0, idx)), Uri.UnescapeDataString(pair.Substring(idx + 1)));
        }
        return args;
    }

    public override string ToString() =>
        string.Join(";", _values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
}

public sealed class ToastButton
{
    internal string Content { get; private set; } = "";
    internal ToastArguments Arguments { get; } = new();

    public ToastButton SetContent(string content)
    {
        Content = content;
        return this;
    }

    public ToastButton AddArgument(string key, string value)
    {
        Arguments.Add(key, value);
        return this;
    }
}

public sealed class ToastContentBuilder
{
    private readonly List<string> _texts = new();
    private readonly List<ToastButton> _buttons = new();

    public ToastContentBuilder AddText(string text)
    {
        _texts.Add(text);
        return this;
    }

    public ToastContentBuilder AddButton(ToastButton button)
    {
        _buttons.Add(button);
        return this;
    }

    public void Show(Action<ToastNotification>? customize = null)
    {
        var toast = new ToastNotification();
        customize?.Invoke(toast);
        ToastNotificationManagerCompat.History.Remove(toast.Tag, toast.Group);
        Console.WriteLine($"[toast {toast.Tag}] {string.Join(" | ", _texts)}"
                          + (_buttons.Count > 0 ? $" [{string.Join("] [", _buttons.Select(b => b.Content))}]" : ""));
        var window = new ToastWindow(toast, _texts, _buttons);
        ToastNotificationManagerCompat.History.Add(window);
        window.Show();
    }
}

public static class ToastNotificationManagerCompat
{
    public static event Action<ToastNotificationActivatedEventArgsCompat>? OnActivated;

    public static ToastNotificationHistoryCompat History { get; } = new();

    internal static void RaiseActivated(string argument) =>
        OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
}

public sealed class ToastNotificationHistoryCompat
{
    private readonly List<ToastWindow> _open = new();

    internal void Add(ToastWindow window)
    {
        lock (_open) _open.Add(window);
        window.FormClosed += (_, _) => { lock (_open) _open.Remove(window); };
    }

    public void Remove(string tag, string group)
    {
        ToastWindow[] matching;
        lock (_open) matching = _open.Where(w => w.Toast.Tag == tag && w.Toast.Group == group).ToArray();
        foreach (var window in matching)
        {
            if (window.InvokeRequired)
                window.BeginInvoke(new Action(window.Close));
            else
                window.Close();
        }
    }
}

internal sealed class ToastWindow : Form
{
    public ToastNotification Toast { get; }

    public ToastWindow(ToastNotification toast, List<string> texts, List<ToastButton> buttons)
    {
        Toast = toast;
        Text = "Cursormote notification";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(360, 110);
        var area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width - 8, area.Top + 8);

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        foreach (var text in texts)
            layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(340, 0) });
        var row = new FlowLayoutPanel { AutoSize = true };
        foreach (var button in buttons)
        {
            var control = new Button { Text = button.Content, AutoSize = true };
            var argument = button.Arguments.ToString();
            control.Click += (_, _) =>
            {
                Close();
                // OnActivated is raised here on the UI thread, from the button's click handler,
                // whereas the toolkit raises it on a background thread.
                ToastNotificationManagerCompat.RaiseActivated(argument);
            };
            row.Controls.Add(control);
        }
        layout.Controls.Add(row);
        Controls.Add(layout);
    }

    protected override bool ShowWithoutActivation => true;
}
