/*
 * One rendered thumbnail: its image format and encoded image bytes.
 */
namespace ThumbnailServiceCommon
{
    public class Thumbnail
    {
        public ThumbnailFormat Format { get; set; }

        public byte[] Content { get; set; }
    }
}
