namespace Cursormote;

using Cursormote.Settings;

internal static class Program
{
    private const string MutexName = "Global\\Cursormote";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Global\\ spans all sessions; using holds the mutex until Run returns, blocking second
        // instances.
        using var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "Cursormote is already running.",
                "Cursormote",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Only the first matching argument is used; null when none.
        var deepLink = args.FirstOrDefault(a => a.StartsWith("curzordroid://", StringComparison.OrdinalIgnoreCase));
        var settings = SettingsStore.Load();
        Application.Run(new MainForm(settings, deepLink));
    }
}
