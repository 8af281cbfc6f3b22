/*
 * Lets a control be given the thumbnail service application it works with.
 */
namespace ThumbnailServiceApplication.UI {
    internal interface IThumbnailApplicationControl {
        ThumbnailServiceApplication ThumbnailApplication { get; set; }
    }
}
