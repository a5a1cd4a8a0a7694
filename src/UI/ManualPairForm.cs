/*
 * A fixed-size dialog asks for a host address and a pairing code. After it closes with OK, through
 * the Pair button or Enter, the caller reads Host and Code. Both are read live from the text boxes
 * and trimmed.
 */
using System;
using System.Windows.Forms;

namespace Cursormote.UI;

public sealed class ManualPairForm : Form
{
    public string Host => _host.Text.Trim();
    public string Code => _code.Text.Trim();

    private readonly TextBox _host = new() { Width = 280 };
    private readonly TextBox _code = new() { Width = 280 };

    public ManualPairForm(string? defaultHost = null)
    {
        Text = "Pair with code";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(340, 180);
        BackColor = System.Drawing.Color.FromArgb(24, 24, 24);
        ForeColor = System.Drawing.Color.White;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            RowCount = 4
        };
        // The label suggests a host:port form, but the text is passed on as typed.
        layout.Controls.Add(new Label { Text = "PC host (Tailscale name:3847)", AutoSize = true }, 0, 0);
        layout.Controls.Add(_host, 0, 1);
        layout.Controls.Add(new Label { Text = "Pairing code from host PC", AutoSize = true }, 0, 2);
        layout.Controls.Add(_code, 0, 3);

        // A non-blank defaultHost pre-fills the host box. The code box always starts empty.
        if (!string.IsNullOrWhiteSpace(defaultHost))
            _host.Text = defaultHost;

        // Because DialogResult is OK, clicking Pair ends ShowDialog with OK. Nothing here checks
        // the fields, so empty values still return OK.
        var ok = new Button { Text = "Pair", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 40 };
        Controls.Add(layout);
        Controls.Add(ok);
        // AcceptButton makes Enter in either box act like Pair.
        AcceptButton = ok;
    }
}
