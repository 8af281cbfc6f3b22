/*
 * Image formats for thumbnails, each tagged with its UI label's resource id.
 */
using ThumbnailServiceCommon.Settings;

namespace ThumbnailServiceCommon
{
    public enum ThumbnailFormat
    {
        [SettingUIControl("ThumbnailFormat_Png")]
        PNG = 0,

        [SettingUIControl("ThumbnailFormat_Jpg")]
        JPEG = 1,
    }
}
