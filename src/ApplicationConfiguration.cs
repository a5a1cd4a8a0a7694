namespace Cursormote;

/// <summary>Application bootstrap that .NET 6+ generates for WinForms apps; written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any form is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
