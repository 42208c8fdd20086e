/*
 * Edits the download settings. On load it fills the format and bit rate lists, then selects the
 * stored values. OK copies the inputs into fields through ValidateUI, writes them to Settings and
 * the start-with-Windows setting, then raises Close. Cancel raises Close without saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SmallApps.Common;
using YouTubeDownloader.Properties;

namespace YouTubeDownloader {
	public partial class SettingsControl: UserControl {
        private YouTubeQuality _videoFormatValue;
        private int _mp3BitRateValue;
        private int _maxSimulatenousDownloadsValue;
        private bool _startWithWindowsValue;

        public event EventHandler Close;

        public SettingsControl() {
			this.InitializeComponent();
		}

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // The items must exist before LoadSettings runs, because it can only select values the
            // combo boxes already hold.
            SetUpUI();
            LoadSettings();
        }

        private void SetUpUI() {
            foreach (var format in YouTubeInterface.AllFormats) {
                _videoFormat.Items.Add(format.Value);
            }

            int[] bitRates = { 128, 192, 256 };
            foreach (int bitRate in bitRates) {
                _mp3BitRate.Items.Add(bitRate);
            }
        }

        private void LoadSettings() {
            YouTubeQuality quality = new YouTubeQuality(
                Settings.Default.VideoFormat,
                Settings.Default.VideoResolution,
                Settings.Default.AudioBitrate);
            // The stored format is matched by Equals against each listed format. If none matches,
            // nothing is selected and OK fails validation until the user picks one.
            foreach (Object item in this._videoFormat.Items) {
                if (item.Equals(quality)) {
                    _videoFormat.SelectedItem = item;
                    break;
                }
            }
            // Selects by value among 128, 192 and 256. A stored rate outside that list leaves no
            // selection.
            _mp3BitRate.SelectedItem = Settings.Default.Mp3BitRate;
            _maxSimulatenousDownloads.Text = Settings.Default.MaxSimultaneousDownloads.ToString();
            _startWithWindows.IsChecked = StartWithWindows.CheckStartWithWindows();
        }

        private bool ValidateUI() {
            if (_videoFormat.SelectedItem == null)
                return false;

            if (_mp3BitRate.SelectedItem == null)
                return false;

            // Any text that int.TryParse accepts passes: "4" gives 4, while "four" or an empty box
            // fails.
            if (!int.TryParse(_maxSimulatenousDownloads.Text, out _maxSimulatenousDownloadsValue))
                return false;

            if (!_startWithWindows.IsChecked.HasValue)
                return false;

            // SaveSettings runs only after this returns true, so it always reads a complete set of
            // values.
            _videoFormatValue = (YouTubeQuality)_videoFormat.SelectedItem;
            _mp3BitRateValue = (int)_mp3BitRate.SelectedItem;
            _startWithWindowsValue = _startWithWindows.IsChecked.Value;

            return true;
        }

        private void SaveSettings() {
            Settings.Default.VideoFormat = _videoFormatValue.Format;
            Settings.Default.VideoResolution = _videoFormatValue.Resolution;
            Settings.Default.AudioBitrate = _videoFormatValue.AudioBitrate;
            Settings.Default.Mp3BitRate = _mp3BitRateValue;
            Settings.Default.MaxSimultaneousDownloads = _maxSimulatenousDownloadsValue;
            // Save persists the user settings before the start-with-Windows choice is applied
            // separately.
            Settings.Default.Save();
            StartWithWindows.SaveStartWithWindows(_startWithWindowsValue);
        }

        private void _ok_Click(object sender, RoutedEventArgs e) {
            if (ValidateUI()) {
                SaveSettings();
                // Close is raised only after a successful save. On failure the panel stays open
                // and shows a warning.
                if (Close != null)
                    Close(this, EventArgs.Empty);        
            } else {
                MessageBox.Show(
                    Properties.Resources.SettingsValidationFailedMessage,
                    Application.Current.MainWindow.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void _cancel_Click(object sender, RoutedEventArgs e) {
            if (Close != null)
                Close(this, EventArgs.Empty);
        }
	}
}
