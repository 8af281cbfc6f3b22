/*
 * WCF service contract for fetching document thumbnails, checking whether a document can have
 * them, refreshing the connection status and reading the default settings.
 */
using System.ServiceModel;
using ThumbnailServiceCommon;

namespace ThumbnailServiceApplication {
    [ServiceContract]
    public interface IThumbnailServiceContract {
        #region Default Methods
        /// <summary>
        /// Explicit names let the two GetThumbnails overloads coexist, since WCF needs a unique
        /// operation name for each.
        /// </summary>
        [OperationContract(Name = "GetThumbnailsDefault")]
        Thumbnail[] GetThumbnails(string documentUrl);
        
        [OperationContract(Name = "GetThumbnailsWithOptions")]
        Thumbnail[] GetThumbnails(string documentUrl, ThumbnailSettings options);

        [OperationContract(Name = "IsThumbnailAvailable")]
        bool IsThumbnailAvailable(string documentUrl);
        #endregion

        #region Private Methods
        [OperationContract(Name = "UpdateOOConnectionStatus")]
        bool UpdateOOConnectionStatus();

        /// <summary>
        /// The timer job hashes the string form of this result to notice when settings change.
        /// </summary>
        [OperationContract(Name = "GetDefaultSettings")]
        ThumbnailSettings GetDefaultSettings();
        #endregion
    }
}
