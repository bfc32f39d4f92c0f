/// <summary>
/// Sets up Windows Forms once at startup: visual styles, the default text renderer and system-aware
/// DPI scaling.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}

/// <summary>
/// The start: the login dialog, then the main window, and the login again for as long as the main
/// window asks for it (after "Wyloguj" or a lost connection).
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        GGMessenger.Settings settings = GGMessenger.Settings.Load();
        GGMessenger.Sounds.Enabled = settings.Sounds;
        while (true)
        {
            using GGMessenger.LoginForm login = new(settings);
            if (login.ShowDialog() != System.Windows.Forms.DialogResult.OK || login.Conn == null) return;
            using GGMessenger.MainForm main = new(settings, login.Conn, login.Num, login.Status, login.Desc);
            System.Windows.Forms.Application.Run(main);
            if (!main.Relogin) return;
        }
    }
}
