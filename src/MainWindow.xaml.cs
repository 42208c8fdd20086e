/*
 * Hosts the main window of a downloader that also lives in the system tray: the tray icon and its
 * menu are built in Window_Initialized, and closing the window only hides it, so the app actually
 * ends only through ExitApp. Typed or pasted links go through DownloadUrl, which validates them,
 * makes sure a destination folder exists and then asks the shared DownloadManager for a job shown
 * in a new DownloadControl. A settings panel temporarily replaces the download list, and a
 * one-shot timer shows an update notice a few seconds after loading. A window message hook lets a
 * second launch bring this window to the front.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Forms.ContextMenu;
using Icon = System.Drawing.Icon;
using MenuItem = System.Windows.Forms.MenuItem;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace YouTubeDownloader {
  public partial class MainWindow : Window {
    #region Class Variables

    /// <summary>
    /// Creates every download job and is asked before exit whether any are still running or queued;
    /// it is shut down and released in Window_Closed.
    /// </summary>
    private DownloadManager _mgr = new DownloadManager();
    private NotifyIcon _notifyIcon = new NotifyIcon();
    private DispatcherTimer _dispTimer = new DispatcherTimer();

    /// <summary>
    /// Null whenever the settings panel is not shown, which is how _settings_Click avoids adding a
    /// second one.
    /// </summary>
    private SettingsControl _settingsCtrl;

    #endregion

    #region Constructor, Destructor, Initialization

    public MainWindow() {
      InitializeComponent();
    }

    #endregion

    #region Control Event Handlers

    private void _chooseDestDir_Click(object sender, RoutedEventArgs e) {
      ChooseDestinationDirectory();
    }

    private void _settings_Click(object sender, RoutedEventArgs e) {
      if (_settingsCtrl == null) {
        _settingsCtrl = new SettingsControl();
        _settingsCtrl.Close += _settingsCtrl_Close;
        // The download list is hidden rather than removed so it keeps its controls; CloseSettings
        // makes it visible again.
        _downloadContentGrid.Visibility = Visibility.Hidden;
        _contentGrid.Children.Add(_settingsCtrl);
      }
    }

    private void _settingsCtrl_Close(object sender, EventArgs e) {
      CloseSettings();
    }


    private void CloseSettings() {
      _contentGrid.Children.Remove(_settingsCtrl);
      // Clearing the field lets the next settings click build a fresh panel.
      _settingsCtrl = null;
      _downloadContentGrid.Visibility = Visibility.Visible;
    }

    private void _exit_Click(object sender, RoutedEventArgs e) {
      // If a debugger is attached, close the app rather than hiding it so that we
      // can debug stuff properly
      if (Debugger.IsAttached) {
        ExitApp();
      } else {
        // Window_Closing cancels this close and hides the window instead, so the app keeps running
        // in the tray.
        Close();
      }
    }

    private void _download_Click(object sender, RoutedEventArgs e) {
      string url = _url.Text.Trim();
      // An indeterminate checkbox state (null) is treated as MP3.
      if (DownloadUrl(url, _downloadAsMp3.IsChecked ?? true)) {
        // The box is cleared only when a job was queued, so a rejected link stays for editing.
        _url.Text = string.Empty;
      }
    }

    private void _url_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      if (e.Key == Key.Return) {
        e.Handled = true;
        // The click handler ignores its arguments, so passing nulls is enough to reuse it for
        // Enter.
        _download_Click(null, null);
      }
    }

    #endregion

    #region Window Event Hanlders

    private void Window_Closing(object sender, CancelEventArgs e) {
      // Cancelling every close keeps the window object alive so RestoreWindow can show it again
      // from the tray.
      e.Cancel = true;
      HideWindow();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      // Default the URL to something while testing
      if (Debugger.IsAttached) {
        _url.Text = "http://www.youtube.com/watch?v=ifrtlC4NTys";
      }


      // Check to see if the app was asked to start hidden
      App app = (App)Application.Current;
      if (app.HideWindow) {
        // If it was, hide the window, otherwise show it
        Close();
      } else {
        RestoreWindow();
      }

      // Start the one time timer
      _dispTimer.IsEnabled = true;
    }

    private void Window_Closed(object sender, EventArgs e) {
      _mgr.Shutdown();
      _mgr = null;

      // Get rid of the notify icon
      _notifyIcon.Dispose();
      _notifyIcon = null;
    }

    #endregion

    #region Menu Event Handlers

    private void showItem_Click(object sender, EventArgs e) {
      RestoreWindow();
    }

    private void exitItem_Click(object sender, EventArgs e) {
      ExitApp();
    }

    #endregion

    #region Miscellaneous Methods

    private void RestoreWindow() {
      Show();
      // Resets a minimized window so Show alone does not leave it minimized.
      WindowState = WindowState.Normal;
      Activate();
    }


    private void HideWindow() {
      Hide();
    }

    private void ExitApp() {
      bool doit = true;
      // The confirmation is asked only when work would be lost; answering No leaves the app
      // running.
      if (_mgr.AnyJobsInProgressOrQueued()) {
        if (MessageBox.Show(Properties.Resources.ExitAppMessage, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
          doit = false;
        }
      }

      if (doit) {
        Application.Current.Shutdown();
      }
    }

    // Ensures that the destination directory is valid
    private bool CheckDestinationDirectory() {
      // The || short-circuits, so the folder dialog opens only when the saved folder does not
      // exist.
      return Directory.Exists(Properties.Settings.Default.DestinationDirectory) ||
      ChooseDestinationDirectory();
    }

    // Asks the user to choose a destination directory for the downloaded videos
    private bool ChooseDestinationDirectory() {
      FolderBrowserDialog fbd = new FolderBrowserDialog {
        Description = Properties.Resources.SelectFolderMessage,
        SelectedPath = Properties.Settings.Default.DestinationDirectory,
      };

      // The setting is saved only for a confirmed choice of an existing folder; a cancel keeps the
      // old value and returns false.
      if ((fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) &&
      Directory.Exists(fbd.SelectedPath)) {
        Properties.Settings.Default.DestinationDirectory = fbd.SelectedPath;
        Properties.Settings.Default.Save();
        return true;
      } else {
        return false;
      }
    }

    #endregion

    #region Notify Icon Methods

    private void _notifyIcon_Click(object sender, EventArgs e) {
      RestoreWindow();
    }

    private void _notifyIcon_DoubleClick(object sender, EventArgs e) {
    }

    #endregion

    #region Public Methods

    // Removes the specified download control
    internal void RemoveDownloadControl(DownloadControl ctrl) {
      _downloadPanel.Children.Remove(ctrl);
    }

    internal bool DownloadUrl(string url, bool asMp3) {
      bool urlQueued = false;
      string tmpUrl = url;
      if (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://")) {
        url = "http://" + url;
      }
      if (SmallApps.Common.Helpers.IsValidUrl(url) && url.ToLower().Contains(@"youtube.com/watch?")) {
        if (CheckDestinationDirectory()) {
          // The destination directory exists, so queue the download
          DownloadJob job = _mgr.CreateJob(url, asMp3);
          DownloadControl ctrl = new DownloadControl() {
            Job = job,
            ParentWindow = this,
          };

          _downloadPanel.Children.Add(ctrl);
          urlQueued = true;
        } else {
          MessageBox.Show(Properties.Resources.NoDestinationDirectoryMessage,
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
      } else if (tmpUrl.Length > 0) {
        MessageBox.Show(Properties.Resources.InvalidYouTubeUrlMessage, Title,
          MessageBoxButton.OK, MessageBoxImage.Error);
      }

      return urlQueued;
    }

    internal void RestartJob(DownloadJob job, DownloadControl dc) {
      // A new job is built from the old job's URL and MP3 flag and handed to the same control, so
      // the control stays in place in the list.
      DownloadJob copy = _mgr.CreateJob(job.Url, job.ConvertToMp3);
      dc.Job = copy;
    }

    #endregion

    #region Initialization Methods

    private void Window_Initialized(object sender, EventArgs e) {
      // Create the context menu that the system tray icon will use
      var showItem = new MenuItem {
        Text = Properties.Resources.ShowLabel,
        DefaultItem = true
      };
      showItem.Click += showItem_Click;

      var separatorItem = new MenuItem {
        Text = "-"
      };

      var exitItem = new MenuItem {
        Text = Properties.Resources.ExitLabel,
      };
      exitItem.Click += exitItem_Click;

      var ctxtMenu = new ContextMenu();
      ctxtMenu.MenuItems.Add(showItem);
      ctxtMenu.MenuItems.Add(separatorItem);
      ctxtMenu.MenuItems.Add(exitItem);

      // Show the notify icon
      _notifyIcon.Click += _notifyIcon_Click;
      _notifyIcon.DoubleClick += _notifyIcon_DoubleClick;
      _notifyIcon.Text = Title;
      _notifyIcon.Icon = new Icon(Properties.Resources.icon, 16, 16);
      _notifyIcon.ContextMenu = ctxtMenu;
      _notifyIcon.Visible = true;


      // Kick off the download of the browser content
      App app = (App)Application.Current;
      // The culture name and the app's version and instance values are passed as query parameters
      // to the content page shown in the embedded browser.
      _webBrowser.Source = new Uri(string.Format(
        "http://www.appcontent.example/api/content/youTubeDownloader?appVersion={0}&instance={1}&language={2}",
        app.ServerComms.AppVersion, app.ServerComms.AppInstance, Properties.Resources.Culture.Name));

      // Set the one time timer's interval
      _dispTimer.Interval = new TimeSpan(0, 0, 3);
      _dispTimer.Tick += _dispTimer_Tick;
    }

    private void _dispTimer_Tick(object sender, EventArgs e) {
      _dispTimer.IsEnabled = false;

      // Determine if the client app has started for the first time after a software
      // update
      App app = (App)Application.Current;
      if (app.FirstRun) {
        // If so, advise the user that the app has been updated
        MessageBox.Show(string.Format(Properties.Resources.AppUpdatedMessage, app.ServerComms.AppVersion),
          Title, MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }

    #endregion

    #region Window's WndProc

    protected override void OnSourceInitialized(EventArgs e) {
      base.OnSourceInitialized(e);

      // The HwndSource exists only once the window handle is created, which is why the hook is
      // added here rather than in the constructor.
      HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
      source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
      // Another launch of the app sends this message so the running instance shows itself instead
      // of a second window opening.
      if (msg == SmallApps.Common.SingleInstance.WM_SHOWFIRSTINSTANCE) {
        RestoreWindow();
        SmallApps.Common.WinApi.ShowToFront(hwnd);
      }

      // handled is never set, so the message still goes on to WPF's own processing.
      return IntPtr.Zero;
    }

    #endregion

    #region Control Mouse Event Handlers

    private void _topBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
      // Lets the custom top border drag the window.
      DragMove();
    }

    private void _website_Click(object sender, RoutedEventArgs e) {
      // Did someone click on the website hyperlink?
      try {
        Process.Start(_website.NavigateUri.ToString());
      } catch (Exception) {
        // Ignore failures to open the browser
      }
    }

    #endregion
  }
}
