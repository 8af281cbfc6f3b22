// Stand-in for Microsoft.SharePoint.Security of the host program: the permission attribute the
// code puts on members. No code access security runs here.
using System;
using System.Security.Permissions;

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : Attribute
    {
        public SharePointPermissionAttribute(SecurityAction action)
        {
            Action = action;
        }

        public SecurityAction Action { get; private set; }

        public bool ObjectModel { get; set; }

        public bool Unrestricted { get; set; }
    }
}
