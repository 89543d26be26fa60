using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using SolvaTro.Core;

namespace SolvaTro.UI
{
    /// <summary>
    /// The launcher window. Everything it shows is bound to a MainViewModel set as DataContext.
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _started;

        public MainWindow()
        {
            InitializeComponent();
            // The view model opens dialogs (folder picker, message boxes) over this window.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is MainViewModel vm)
                    vm.Owner = this;
            };
            ContentRendered += OnContentRendered;
        }

        /// <summary>The native window handle (zero until the window is shown).</summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        /// <summary>Shows the window over the others; a second launch start asks for this.</summary>
        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
            // Toggling Topmost raises the window even when Windows refuses to give it focus.
            Topmost = true;
            Topmost = false;
        }

        private async void OnContentRendered(object? sender, EventArgs e)
        {
            // The first check starts once the window is on screen, and only once; a preview
            // shows fixed sample data and starts nothing.
            if (_started || !(DataContext is MainViewModel vm) || vm.IsPreview)
                return;
            _started = true;
            try
            {
                await vm.StartAsync();
            }
            catch (Exception ex)
            {
                Log.Error("start failed", ex);
                vm.ShowFatal(ex);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            (DataContext as MainViewModel)?.OnWindowClosing();
        }
    }
}
