/*
 * Polls the first webcam through OpenCV every 120 ms, shows each frame and tries a QR decode on
 * it. The first non-empty result sets ScannedText and closes with OK, and Back closes with Cancel.
 * Without a camera, a message box appears and the form cancels itself once loaded.
 */
using System;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Cursormote.Services;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace Cursormote.UI;

/// <summary>
/// Live webcam + ZXing QR decode.
/// </summary>
public sealed class QrScannerForm : Form
{
    public string? ScannedText { get; private set; }

    private readonly VideoCapture _capture;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly PictureBox _preview;
    private readonly BarcodeReader _reader;
    private bool _found;

    public QrScannerForm()
    {
        _preview = new PictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Black
        };

        // The reader accepts QR codes only. TryHarder and AutoRotate spend more time per frame so
        // rotated codes are still found.
        _reader = new BarcodeReader
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                PossibleFormats = new System.Collections.Generic.List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE }
            }
        };

        Text = "Scan pairing QR";
        ClientSize = new System.Drawing.Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.Black;
        Controls.Add(_preview);

        var close = new Button { Text = "Back", Dock = DockStyle.Bottom, Height = 40 };
        close.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Controls.Add(close);

        _capture = new VideoCapture(0, VideoCaptureAPIs.ANY);
        if (!_capture.IsOpened())
        {
            MessageBox.Show(this, "No webcam found. Use manual pairing code instead.", "Camera", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult during Load closes the modal form as it opens. The timer is
            // still created but never started, so OnFormClosed can stop it safely.
            Load += (_, _) => DialogResult = DialogResult.Cancel;
            _timer = new System.Windows.Forms.Timer();
            return;
        }

        _timer = new System.Windows.Forms.Timer { Interval = 120 };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // _found blocks further decoding after a hit, since ticks can arrive before the close
        // finishes.
        if (_found || _capture == null || !_capture.IsOpened())
            return;

        using var frame = new Mat();
        if (!_capture.Read(frame) || frame.Empty())
            return;

        using var bitmap = BitmapConverter.ToBitmap(frame);
        _preview.Image?.Dispose();
        // The preview gets a clone because bitmap is disposed when the tick ends. The previous
        // preview image is disposed first.
        _preview.Image = (System.Drawing.Bitmap)bitmap.Clone();

        var result = _reader.Decode(bitmap);
        var text = result?.Text;
        if (string.IsNullOrEmpty(text))
            return;

        // ScannedText is set before Close so it is available when ShowDialog returns.
        _found = true;
        ScannedText = text;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the ticks first, then releases the camera and the last preview image.
        _timer.Stop();
        _capture?.Release();
        _capture?.Dispose();
        _preview.Image?.Dispose();
        base.OnFormClosed(e);
    }
}
