/*
 * Maps a thumbnail format to its file extension, written without a leading dot.
 */
using System;

namespace ThumbnailServiceCommon
{
    public static class ThumbnailExtensions
    {
        public static string GetExtensionString(this ThumbnailFormat format)
        {
            switch(format)
            {
                case ThumbnailFormat.PNG:
                    return "png";

                case ThumbnailFormat.JPEG:
                    return "jpg";

                default:
                    // Any value other than the two defined formats, such as a cast integer,
                    // throws.
                    throw new ArgumentOutOfRangeException("format");
            }
        }
    }
}
