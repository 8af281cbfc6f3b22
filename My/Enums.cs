/*
 * Enumerations shared across the code: installer actions, license kinds, list dialog modes, a web
 * service reference and workflow scopes, each numbered from zero in declaration order.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace My
{
    public enum InstallerActionKeyValue
    {
        Undefined,
        Install,
        Upgrade,
        Change,
        Repair,
        Remove
    }

    public enum LicenseType
    {
        None,
        Trial,
        Full,
    }

    public enum ListDialogType
    {
        New,
        Edit,
        Disp,
        Error,
    }

    public enum WebServiceReference
    {
        RemoteCaller
    }

    public enum WorkflowType
    {
        Site,
        List,
        ContentType,
    }
}
