#pragma warning disable 1591

using System.Linq;

namespace YouTubeDownloader {
    
    
    /// <summary>
    /// App
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class App : System.Windows.Application {
        
        private SmallApps.Common.ServerComms _serverComms;
        
        private bool _contentLoaded;

        public bool HideWindow { get; set; }

        public bool FirstRun { get; set; }

        public SmallApps.Common.ServerComms ServerComms
        {
            get
            {
                return _serverComms;
            }
        }

        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // Set the language
            YouTubeDownloader.Properties.Resources.Culture = new System.Globalization.CultureInfo(YouTubeDownloader.Properties.Settings.Default.Language);
            SmallApps.Common.Common.SetCulture(YouTubeDownloader.Properties.Resources.Culture.Name);

            if (!SmallApps.Common.SingleInstance.Start())
            {
                // Notify the first instance that a new instance was attempted, and exit.
                SmallApps.Common.SingleInstance.ShowFirstInstance();
                System.Environment.Exit(0);
            }

            string userName = string.Empty;
            if (e.Args.Contains("/defaultinstance"))
            {
                userName = e.Args[e.Args.Length - 1];
            }

            // Initialize the communications layer
            _serverComms = new SmallApps.Common.ServerComms("YouTubeDownloader", "0.0007", userName);
            _serverComms.Startup();
            if (_serverComms.IsFirstRun)
            {
                // Save this, so it will run on startup
                SmallApps.Common.StartWithWindows.SaveStartWithWindows(true);
            }

            // Process the command line
            HideWindow = e.Args.Contains("/hide");
            FirstRun = e.Args.Contains("/firstrun");
        }

        private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            if (_serverComms != null)
            {
                _serverComms.Shutdown();
            }

            SmallApps.Common.SingleInstance.Stop();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            
            #line 5 "..\..\App.xaml"
            this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);
            
            #line default
            #line hidden
            
            #line 5 "..\..\App.xaml"
            this.Exit += new System.Windows.ExitEventHandler(this.Application_Exit);
            
            #line default
            #line hidden
            
            #line 6 "..\..\App.xaml"
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
            
            #line default
            #line hidden
            System.Uri resourceLocater = new System.Uri("/YouTubeDownloader;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.STAThreadAttribute()]
        public static void Main() {
            YouTubeDownloader.App app = new YouTubeDownloader.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
