/*
 * Severity levels sent with worker log messages.
 */
namespace ThumbnailServiceCommon.ThumbnailWorker
{
    public enum LogType
    {
        Information,
        Warning,
        Error
    }
}
