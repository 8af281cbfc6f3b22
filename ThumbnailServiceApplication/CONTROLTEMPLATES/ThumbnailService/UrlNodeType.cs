/*
 * Two-valued enum telling a web application node apart from a site collection node.
 */
namespace ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService {
    internal enum UrlNodeType {
        WebApplication,
        SiteCollection
    }
}
