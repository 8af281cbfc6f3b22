using Microsoft.SharePoint.Administration;

namespace ThumbnailServiceApplication
{
    /// <summary>
    /// The farm's proxy of the thumbnail service; application proxies are its children.
    /// </summary>
    public class ThumbnailServiceProxy : SPIisWebServiceProxy
    {
        public ThumbnailServiceProxy()
        {
        }

        public ThumbnailServiceProxy(SPFarm farm)
            : base(farm)
        {
        }
    }

    /// <summary>
    /// The thumbnail service on one server.
    /// </summary>
    public class ThumbnailServiceInstance : SPIisWebServiceInstance
    {
        public ThumbnailServiceInstance()
        {
        }

        public ThumbnailServiceInstance(SPServer server, ThumbnailService service)
            : base(server, service)
        {
        }
    }
}
