// Stand-in for OpenCvSharp's webcam capture (VideoCapture, Mat, BitmapConverter): the webcam is a device
// that this machine lacks. Camera 0 is the image file named by the environment variable
// CURSORMOTE_CAMERA_IMAGE; without it, or with a missing file, IsOpened() is false.
namespace OpenCvSharp
{
    public enum VideoCaptureAPIs
    {
        ANY = 0,
    }

    public sealed class Mat : IDisposable
    {
        internal Bitmap? Image { get; set; }

        public bool Empty() => Image is null;

        public void Dispose()
        {
            Image?.Dispose();
            Image = null;
        }
    }

    public sealed class VideoCapture : IDisposable
    {
        private string? _imagePath;

        public VideoCapture(int index, VideoCaptureAPIs api = VideoCaptureAPIs.ANY)
        {
            var path = Environment.GetEnvironmentVariable("CURSORMOTE_CAMERA_IMAGE");
            if (index == 0 && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                _imagePath = path;
        }

        public bool IsOpened() => _imagePath is not null;

        public bool Read(Mat frame)
        {
            if (_imagePath is null)
                return false;
            using var file = new Bitmap(_imagePath);
            frame.Image?.Dispose();
            frame.Image = new Bitmap(file);
            return true;
        }

        public void Release() => _imagePath = null;

        public void Dispose() => Release();
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat mat) =>
            new(mat.Image ?? throw new ArgumentException("Empty frame", nameof(mat)));
    }
}
