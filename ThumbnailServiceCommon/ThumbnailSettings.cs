/*
 * Holds the requested thumbnail format, size, aspect-ratio mode and pages, and checks whether the
 * size is usable.
 */
using System;

namespace ThumbnailServiceCommon
{
    public class ThumbnailSettings
    {
        public ThumbnailFormat Format { get; set; }

		public int ThumbWidth { get; set; }

		public int ThumbHeight { get; set; }

		public bool KeepAspectRatio { get; set; }

        public int MaxPixelSize
        {
            get
            {
                return Math.Max(ThumbHeight, ThumbWidth);
            }
        }

        public PagesCollection Pages { get; set; }

		public bool Validate()
		{
			// Without aspect ratio both sides must be positive; with it only the larger side, so
			// width 200 and height 0 passes.
			if (!KeepAspectRatio)
			{
				return ThumbHeight > 0 && ThumbWidth > 0;
			}

			return MaxPixelSize > 0;
		}

        public override string ToString()
        {
            return 
                string.Format("Format: {0}, Width: {1}, Height: {2}, KeepApectRatio: {3}, Pages: {4}", Format, ThumbWidth, ThumbHeight, KeepAspectRatio, Pages);
        }
    }
}
