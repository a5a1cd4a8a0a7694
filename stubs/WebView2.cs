// Stand-in for the WebView2 control (Microsoft.Web.WebView2, the Edge browser engine, Windows only).
// No JS engine: the control shows in a read-only text box the page address, the navigation result and each
// script it is asked to run (also written to standard output). Navigate fetches the address over HTTP and
// raises NavigationCompleted with the real outcome. Each line read on the program's standard input is a
// message posted by the page (WebMessageReceived, on the UI thread). Like the real control, CoreWebView2
// members throw InvalidOperationException when called from another thread than the UI thread.
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            BackColor = Color.Black;
            Controls.Add(_log);
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            // This completes at once and never fails here, whereas the real control starts the
            // browser runtime and completes later, possibly with an error.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Display(string line)
        {
            Console.WriteLine("[webview] " + line);
            _log.AppendText(line + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect,
        OperationCanceled,
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone,
        Camera,
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny,
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; init; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; init; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; init; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private readonly WebView2 _control;
        private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
        private readonly CoreWebView2Settings _settings = new();

        internal CoreWebView2(WebView2 control)
        {
            _control = control;
            var reader = new Thread(ReadPageMessages) { IsBackground = true, Name = "page messages (standard input)" };
            reader.Start();
        }

        public CoreWebView2Settings Settings => UiThread(_settings);

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // raised by a page, which the stand-in has not
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            UiThread(script);
            _control.Display($"document script added ({script.Length} chars)");
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            _control.Display("script: " + UiThread(script));
            // This always yields the text null here, while the real control yields the script's
            // result serialized as JSON.
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            _control.Display("navigate: " + UiThread(uri));
            // An address HttpClient cannot fetch, such as a relative or file address, ends here in
            // a failed NavigationCompleted, whereas the real Navigate throws ArgumentException for
            // a malformed address and loads file addresses.
            _ = FetchAsync(uri);
        }

        /// <summary>
        /// This only displays the text with its tags stripped and raises no NavigationCompleted,
        /// unlike the real control, which loads the markup as a page and raises its navigation
        /// events.
        /// </summary>
        public void NavigateToString(string html) =>
            _control.Display("page: " + Regex.Replace(Regex.Replace(UiThread(html), "<[^>]+>", " "), @"\s+", " ").Trim());

        private async Task FetchAsync(string uri)
        {
            CoreWebView2NavigationCompletedEventArgs result;
            string text;
            try
            {
                using var response = await Http.GetAsync(uri);
                var body = await response.Content.ReadAsStringAsync();
                text = $"{(int)response.StatusCode} {response.ReasonPhrase} ({body.Length} bytes)";
                result = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = response.IsSuccessStatusCode };
            }
            catch (Exception ex)
            {
                text = "failed: " + ex.Message;
                result = new CoreWebView2NavigationCompletedEventArgs
                {
                    WebErrorStatus = ex is TaskCanceledException ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.CannotConnect,
                };
            }

            OnUiThread(() =>
            {
                _control.Display("navigation: " + text);
                NavigationCompleted?.Invoke(this, result);
            });
        }

        private void ReadPageMessages()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var message = line.Trim();
                if (message.Length > 0)
                    OnUiThread(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)));
            }
        }

        private void OnUiThread(Action action)
        {
            if (!_control.IsDisposed && _control.IsHandleCreated)
                _control.BeginInvoke(action);
        }

        private T UiThread<T>(T value)
        {
            if (Environment.CurrentManagedThreadId != _uiThreadId)
                throw new InvalidOperationException("CoreWebView2 members can only be accessed from the UI thread.");
            return value;
        }
    }
}
