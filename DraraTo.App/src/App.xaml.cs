using System.Linq;

namespace DraraTo.App
{
    // IXamlMetadataProvider comes with its members from the XAML compiler's XamlTypeInfo.g.cs,
    // which only its second pass writes; naming it here too fails the first pass's compile.
    public partial class App : 
        global::Microsoft.UI.Xaml.Application
    {
        private static readonly global::System.Threading.Mutex RunningMutex;

        /// <summary>
        /// The static constructor runs before the first App instance exists, so this file check
        /// happens before InitializeComponent loads any compiled XAML. Services is set first
        /// because the failure path logs through it.
        /// </summary>
        static App()
        {
        Services = new global::DraraTo.App.Services.AppServices();
         // Created as owned under a fixed name, so this process holds the mutex until it exits.
         RunningMutex = new global::System.Threading.Mutex(true, "DraraTo.App.Running", out var isNewInstance);

         /* Verify install integrity before anything else runs */

         string baseDir = global::System.AppContext.BaseDirectory;
         var required = new[]
         {
          "DraraTo.pri", "App.xbf", "MainWindow.xbf",
          global::System.IO.Path.Combine("Views", "ScanPage.xbf"),
          global::System.IO.Path.Combine("Styles", "Theme.xbf"),
          "Microsoft.ui.xaml.dll"
         };
         var missing = new global::System.Collections.Generic.List<string>();
         foreach (var f in required) if (!global::System.IO.File.Exists(global::System.IO.Path.Combine(baseDir, f))) missing.Add(f);
         if (missing.Count == 0) return;

         {
             string details = "The installation is incomplete and the app cannot start.\n\nMissing:\n  " + string.Join("\n  ", missing) + "\n\nPlease reinstall CalviRa Data Recovery.";
             Services.Log.Error("Startup integrity check failed: " + string.Join(", ", missing), null);
             // The owner is zero because no window exists yet. 0x10 shows the error icon.
             MessageBoxW(global::System.IntPtr.Zero, details, "CalviRa Data Recovery", 0x10);
         }
         // Exit code 2 ends the process from inside the static constructor, so on an incomplete
         // install no App instance is ever created.
         global::System.Environment.Exit(2);
        }

        public static global::Microsoft.UI.Xaml.Window MainAppWindow { get; private set; }
        public static global::DraraTo.App.Services.AppServices Services { get; }

        public App()
        {
            InitializeComponent();
            global::System.GC.KeepAlive(RunningMutex);
            UnhandledException += OnUnhandledException;
            global::System.AppDomain.CurrentDomain.UnhandledException += (_, e) => Services.Log.Error("Unhandled (AppDomain)", e.ExceptionObject as global::System.Exception);
            global::System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Services.Log.Error("Unobserved task exception", e.Exception); e.SetObserved(); };
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            Services.Log.Info($"Starting CalviRa Data Recovery {DraraTo.App.Services.AppServices.Version} (elevated: {DraraTo.App.Services.AppServices.IsElevated})");

            // Licensing: start locked.
            global::DraraTo.Core.Licensing.LicenseManager.UnlockAll = false;
            if (!DraraTo.App.Services.AppServices.IsElevated)
            {
                if (!DraraTo.App.Services.AppServices.RestartElevated())
                    MessageBoxW(global::System.IntPtr.Zero,
                        "CalviRa Data Recovery reads disks directly, so it only runs as Administrator.\n\n" +
                        "Approve the Windows security prompt, then open the app again.",
                        "CalviRa Data Recovery", 0x10);
                // A non-elevated process always exits here with code 5, whether or not the
                // elevated restart was launched.
                global::System.Environment.Exit(5);
            }

            DraraTo.App.Services.TaskbarProgress.RegisterAppId();
            var w = new MainWindow();
            // Set before Activate so the XAML exception handler can reach the window as soon as it
            // shows.
            MainAppWindow = w;
            w.Activate();

            // Optional command-line arg: a disk image or a saved scan (.tpscan)
            string? arg = global::System.Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(global::System.IO.File.Exists);
            if (arg != null && arg.EndsWith(".tpscan", global::System.StringComparison.OrdinalIgnoreCase))
                _ = w.OpenSessionAsync(arg);
            else if (arg != null)
                w.OpenImage(arg);
        }

        private void OnUnhandledException(object sender, global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            Services.Log.Error("Unhandled (XAML)", e.Exception);
            // Marking it handled keeps the app running after a XAML exception.
            e.Handled = true;
            if (MainAppWindow is MainWindow mw)
                mw.ShowError("Something went wrong", e.Exception.Message);
        }

        [global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MessageBoxW(global::System.IntPtr hWnd, string text, string caption, uint type);
    }
}
