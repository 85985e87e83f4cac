/*
 * Starts the desktop app. A first argument of --apply-update hands the arguments to
 * ApplicationUpdates.Apply and exits with its result. Otherwise a named mutex allows only one
 * running instance, the embedded icon is loaded, and a WPF Application runs MainWindow until that
 * window closes.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AudioScreen;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.FirstOrDefault() == "--apply-update")
        {
            Environment.ExitCode = ApplicationUpdates.Apply(args);
            return;
        }

        // The using declaration holds the mutex for the whole of Main. A later launch gets
        // primaryInstance false, shows a message and returns without opening a window.
        using var singleInstance = new Mutex(true, @"Local\AudioScreen.Desktop", out bool primaryInstance);
        if (!primaryInstance)
        {
            MessageBox.Show("AudioScreen уже работает. Откройте его своей горячей клавишей или двойным щелчком по значку AudioScreen.",
                "AudioScreen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        using var iconStream = typeof(Program).Assembly.GetManifestResourceStream("AudioScreen.AppIcon")
            ?? throw new InvalidOperationException("Не удалось загрузить иконку AudioScreen.");
        using var icon = new Icon(iconStream);
        // With OnExplicitShutdown the app ends only when Shutdown is called, which the Closed
        // handler below does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown, Resources = new ResourceDictionary { Source = new Uri("/AudioScreen;component/MaterialTheme.xaml", UriKind.Relative) } };
        var window = new MainWindow(icon);
        app.SessionEnding += (_, _) => window.PrepareForSessionEnd();
        window.Closed += (_, _) => app.Shutdown();
        app.Run(window);
    }

    internal static ImageSource WindowIcon(Icon icon)
    {
        var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Freezing makes the bitmap read-only, so it can be shared across threads.
        image.Freeze();
        return image;
    }
}
