/*
 * Shows one DownloadJob as a row and keeps the row in step with the job. Setting Job moves the
 * JobUpdated subscription to the new job, starts loading its thumbnail and paints the row, and
 * later updates repaint it through the dispatcher. Restart and Remove hand their work to
 * ParentWindow, which must be set before either button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using YouTubeDownloader.Properties;

namespace YouTubeDownloader {
	public partial class DownloadControl: UserControl {
        private DownloadJob _job;
        private EventHandler _jobEventHandler;
        private System.Windows.Media.Imaging.BitmapImage _image;

        public DownloadJob Job {
            get { return _job; }
            set {
                DownloadJob oldJob = _job;
                _job = value;
                OnJobSet(oldJob);
            }
        }

        public MainWindow ParentWindow { get; set; }

		public DownloadControl() {
			this.InitializeComponent();
		}

        private void _remove_Click(object sender, RoutedEventArgs e) {
            bool allowRemove = true;
            // Finished, failed or cancelled jobs are removed without asking. For any other job, a
            // No answer leaves both the job and the row untouched, and Yes cancels the job before
            // the row is removed.
            if (!_job.IsTerminalStatus) {
                if (MessageBox.Show(
                        Properties.Resources.RemoveItemMessage,
                        Application.Current.MainWindow.Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.No) {
                    allowRemove = false;
                } else {
                    CancelJob();
                }
            }

            if (allowRemove) {
                ParentWindow.RemoveDownloadControl(this);
            }
        }

        private void CancelJob() {
            _job.Cancel();
        }

        private void RestartJob() {
            ParentWindow.RestartJob(_job, this);
        }

        private void _restart_Click(object sender, RoutedEventArgs e) {
            // Restart applies only to jobs that stopped without finishing. RefreshUI uses the same
            // rule to set the button's IsEnabled.
            if (_job.Status == DownloadJobStatus.Failed ||
                _job.Status == DownloadJobStatus.Cancelled) {
                RestartJob();
            }
        }

        private void OnJobSet(DownloadJob oldJob) {
            if (oldJob != null) {
                // Without detaching, updates from the old job would still trigger repaints, and
                // the old job would keep this control referenced.
                oldJob.JobUpdated -= _jobEventHandler;
            }
            _jobEventHandler = new EventHandler(OnJobUpdated);
            _job.JobUpdated += _jobEventHandler;

            _image = new System.Windows.Media.Imaging.BitmapImage();
            _image.DownloadCompleted += new EventHandler(_image_DownloadCompleted);
            _image.BeginInit();
            // EndInit starts the load. If it has already completed, IsDownloading is false and the
            // image is shown at once; otherwise _image_DownloadCompleted shows it when it arrives.
            _image.UriSource = new Uri(YouTubeInterface.GetVideoThumbnailUrl(_job.Url));
            _image.EndInit();
            if (!_image.IsDownloading) {
                _videoImage.Source = _image;
            }

            RefreshUI();
        }

        private void _image_DownloadCompleted(object sender, EventArgs e) {
            _videoImage.Source = _image;
        }

        private void OnJobUpdated(object sender, EventArgs e) {
            // Invoke runs RefreshUI on the control's UI thread and blocks the caller until it
            // ends, so updates raised on other threads can touch the controls.
            this.Dispatcher.Invoke(new Action(RefreshUI));
        }

        private String GetStatusString(DownloadJobStatus status) {
            switch (status) {
                case DownloadJobStatus.Queued:
                    return Properties.Resources.StatusQueued;
                case DownloadJobStatus.Started:
                    return Properties.Resources.StatusStarted;
                case DownloadJobStatus.Preparing:
                    return Properties.Resources.StatusPreparing;
                case DownloadJobStatus.Downloading:
                    return Properties.Resources.StatusDownloading;
                case DownloadJobStatus.Converting:
                    return Properties.Resources.StatusConverting;
                case DownloadJobStatus.Cancelling:
                    return Properties.Resources.StatusCancelling;
                case DownloadJobStatus.Finished:
                    return Properties.Resources.StatusFinished;
                case DownloadJobStatus.Failed:
                    return Properties.Resources.StatusFailed;
                case DownloadJobStatus.Cancelled:
                    return Properties.Resources.StatusCancelled;
                default:
                    return Properties.Resources.StatusUnknown;
            }
        }

        /// <summary>
        /// Copies the title, progress (0 to 100 by the bar's range), status text and details from
        /// the job. The title goes into the TextBlock held as the Label's content, so long titles
        /// are trimmed with an ellipsis.
        /// </summary>
        private void RefreshUI() {
            ((TextBlock)_title.Content).Text = _job.Title;
            _progress.Value = _job.Progress;
            _status.Text = GetStatusString(_job.Status);
            _statusDetails.Content = _job.StatusDetails;

            _restart.IsEnabled =
                _job.Status == DownloadJobStatus.Failed ||
                _job.Status == DownloadJobStatus.Cancelled;
        }
	}
}
