using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolvaTro.Core;

namespace SolvaTro.UI
{
    /// <summary>
    /// --screenshot DIR: renders the window in each preview state to DIR/&lt;state&gt;.png.
    /// </summary>
    public static class Screenshots
    {
        private static readonly string[] States = { "FirstRun", "Downloading", "Ready", "SettingsOpen", "Error" };

        public static int Run(LaunchArgs args)
        {
            try
            {
                string dir = Path.GetFullPath(args.ScreenshotDir);
                Directory.CreateDirectory(dir);
                // The same resources as a normal run (Program.RunGui); no window is ever run.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(
                    new Uri("/SolvaTro;component/UI/Theme.xaml", UriKind.Relative)));
                // Preview mode never writes: the paths only have to exist as names.
                var paths = new LauncherPaths(Path.Combine(Path.GetTempPath(), "SolvaTro-screens"));
                foreach (string state in States)
                {
                    var vm = new MainViewModel(args, paths, new Settings(), state == "FirstRun", preview: true);
                    vm.ApplyPreview(state);
                    // Shown off-screen, so layout, bindings and templates run as they do for real.
                    var win = new MainWindow
                    {
                        DataContext = vm,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -20000,
                        Top = -20000,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                    };
                    win.Show();
                    // Lets the dispatcher finish bindings, layout and rendering before the capture.
                    win.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
                    var root = (FrameworkElement)win.Content;
                    var bmp = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight),
                        96, 96, PixelFormats.Pbgra32);
                    bmp.Render(root);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    string file = Path.Combine(dir, state + ".png");
                    using (var fs = File.Create(file))
                    {
                        png.Save(fs);
                    }
                    win.Close();
                    Log.Info("screenshot " + file);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("screenshots failed", ex);
                return 1;
            }
        }
    }
}
