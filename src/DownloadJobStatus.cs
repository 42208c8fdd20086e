/*
 * Lists the nine status values that a download job can hold.
 */
namespace YouTubeDownloader
{
    public enum DownloadJobStatus
    {
        Queued,
        Started,
        Preparing,
        Downloading,
        Converting,
        Cancelling,
        Finished,
        Failed,
        Cancelled
    }
}
