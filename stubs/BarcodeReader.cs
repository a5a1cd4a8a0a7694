// Stand-in for ZXing.Windows.Compatibility.BarcodeReader (the package is not served here):
// hands on to ZXing.Net's own Bitmap reader for net48.
namespace ZXing.Windows.Compatibility;

public sealed class BarcodeReader : ZXing.BarcodeReader
{
}
