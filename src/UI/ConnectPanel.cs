/*
 * Builds the start screen: a centered column with a title, Tailscale, QR-scan, manual-pair and
 * reconnect buttons, an error line and a setup hint. The buttons only raise events, and the owner
 * handles pairing and connecting. The owner calls Bind with the current config, status, error and
 * Tailscale flag. Bind decides which buttons show, what they say and whether the error is visible.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cursormote.Models;
using Cursormote.Services;

namespace Cursormote.UI;

public sealed class ConnectPanel : UserControl
{
    public event Action? ScanQrRequested;
    public event Action? ManualPairRequested;
    public event Action? QuickReconnectRequested;
    public event Action? EnableTailscaleRequested;

    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly Button _scanBtn;
    private readonly Button _manualBtn;
    private readonly Button _reconnectBtn;
    private readonly Button _tailscaleBtn;
    private readonly Label _error;
    private readonly Label _hint;

    public ConnectPanel()
    {
        _title = new Label
        {
            Text = "Cursormote",
            Font = new Font("Segoe UI", 22, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true
        };

        _subtitle = new Label
        {
            Text = "Control Cursor on your PC from another Windows machine",
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(142, 142, 147),
            AutoSize = true,
            MaximumSize = new Size(360, 0)
        };

        _scanBtn = new Button
        {
            Text = "Scan QR to Start",
            Height = 48,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 200, 120),
            ForeColor = Color.Black
        };
        _manualBtn = new Button
        {
            Text = "Enter pairing code",
            Height = 44,
            FlatStyle = FlatStyle.Flat
        };
        _reconnectBtn = new Button
        {
            Text = "Reconnect",
            Height = 44,
            FlatStyle = FlatStyle.Flat
        };
        _tailscaleBtn = new Button
        {
            Text = "Turn on Tailscale",
            Height = 40,
            FlatStyle = FlatStyle.Flat
        };

        // AutoSize is off, so long errors wrap inside a fixed 320x48 box instead of resizing the
        // label.
        _error = new Label
        {
            ForeColor = Color.IndianRed,
            AutoSize = false,
            Width = 320,
            Height = 48,
            TextAlign = ContentAlignment.TopCenter
        };

        // The embedded \n splits the hint into two lines inside its fixed 320x56 box.
        _hint = new Label
        {
            Text = "On the host PC: run scripts\\start-all.bat\nThen scan the QR code that appears",
            ForeColor = Color.FromArgb(128, 128, 128),
            AutoSize = false,
            Width = 320,
            Height = 56,
            TextAlign = ContentAlignment.TopCenter
        };

        BackColor = Color.Black;
        ForeColor = Color.White;
        Dock = DockStyle.Fill;

        _scanBtn.FlatAppearance.BorderSize = 0;
        _manualBtn.FlatAppearance.BorderColor = Color.FromArgb(60, 60, 60);
        _reconnectBtn.FlatAppearance.BorderColor = Color.FromArgb(60, 60, 60);
        _tailscaleBtn.FlatAppearance.BorderColor = Color.FromArgb(60, 60, 60);

        // Each click is forwarded as a parameterless event. With no subscriber, a click does
        // nothing.
        _scanBtn.Click += (_, _) => ScanQrRequested?.Invoke();
        _manualBtn.Click += (_, _) => ManualPairRequested?.Invoke();
        _reconnectBtn.Click += (_, _) => QuickReconnectRequested?.Invoke();
        _tailscaleBtn.Click += (_, _) => EnableTailscaleRequested?.Invoke();

        // The 20% row above the auto-sized content row pushes the column down. Percent rows share
        // the height left after the auto-sized rows (20/10/30).
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            Padding = new Padding(32)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 10));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

        // Anchor None centers the column in its table cell. MaximumSize limits the width to 380
        // and lets the height follow the content.
        var centeredInner = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Anchor = AnchorStyles.None,
            MaximumSize = new Size(380, 0)
        };
        centeredInner.Controls.Add(_title);
        centeredInner.Controls.Add(_subtitle);
        // These empty panels act as vertical spacers between the stacked controls.
        centeredInner.Controls.Add(new Panel { Height = 24 });
        centeredInner.Controls.Add(_tailscaleBtn);
        centeredInner.Controls.Add(new Panel { Height = 8 });
        centeredInner.Controls.Add(_scanBtn);
        centeredInner.Controls.Add(new Panel { Height = 8 });
        centeredInner.Controls.Add(_manualBtn);
        centeredInner.Controls.Add(new Panel { Height = 8 });
        centeredInner.Controls.Add(_reconnectBtn);
        centeredInner.Controls.Add(new Panel { Height = 12 });
        centeredInner.Controls.Add(_error);
        centeredInner.Controls.Add(_hint);

        // This runs after every button is added, so all four buttons get the same 320 width.
        // Labels and spacers keep their sizes.
        foreach (var ctrl in centeredInner.Controls.OfType<Button>())
            ctrl.Width = 320;

        // An empty panel fills row 0, the top 20% spacer.
        layout.Controls.Add(new Panel(), 0, 0);
        layout.Controls.Add(centeredInner, 0, 1);
        layout.SetColumnSpan(centeredInner, 1);
        Controls.Add(layout);
    }

    public void Bind(ConnectionConfig config, ConnectionStatus status, string? error, bool showTailscale)
    {
        _tailscaleBtn.Visible = showTailscale;
        // The label is rechecked on every Bind: 'Install Tailscale' is shown when tailscale.exe
        // cannot be found.
        _tailscaleBtn.Text = TailscaleHelper.IsInstalled() ? "Turn on Tailscale" : "Install Tailscale";
        // Reconnect shows only when a token is saved. PcHostname 'box' gives 'Reconnect to box',
        // and a blank name gives 'Reconnect to PC'.
        _reconnectBtn.Visible = !string.IsNullOrWhiteSpace(config.AuthToken);
        _reconnectBtn.Text = $"Reconnect to {(string.IsNullOrWhiteSpace(config.PcHostname) ? "PC" : config.PcHostname)}";
        // While Connecting, the scan button is disabled and reads 'Connecting...', so a second
        // scan cannot start.
        _scanBtn.Enabled = status != ConnectionStatus.Connecting;
        _scanBtn.Text = status == ConnectionStatus.Connecting ? "Connecting..." : "Scan QR to Start";
        _error.Text = error ?? "";
        // A null or blank error hides the label. Its text is set to empty for null.
        _error.Visible = !string.IsNullOrWhiteSpace(error);
    }
}
