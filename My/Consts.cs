using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace My
    {
        // Public Module Consts
        /// <summary>
        /// Common application consts
        /// </summary>
        public static class Consts
        {

            #region "Generated vars"
            // #########################################################################
            // Generated variables
            // #########################################################################
            
            /// <summary>
            /// Content Type ID for document content type in SharePoint
            /// </summary>
            public const string mContentTypeDocumentGuid = "0x0101";
            
            #endregion
        
            #region "Field group, name"
            // #########################################################################
            // Field group for columns created for this application
            // #########################################################################
            public const string mFieldGroupName = mApplicationName;
            
            /// <summary>
            /// Field internal name, display name and type all reuse the application name, so
            /// renaming the application renames the column too.
            /// </summary>
            public const string mFieldName = mApplicationName;
            
            /// <summary>
            /// Same value as the internal name above.
            /// </summary>
            public const string mFieldDisplayName = mApplicationName;
            
            /// <summary>
            /// Same value again, so the field type name also follows the application name.
            /// </summary>
            public const string mFieldType = mApplicationName;

            #endregion
        
            #region "Version"
            /// <summary>
            /// Full assembly name
            /// </summary>
            /// <returns></returns>
            public static string mAssemblyFullName
            {
                get
                {
                    Assembly assemblyInfoAssembly = Assembly.GetExecutingAssembly();

                    // The null check keeps callers on a plain string-or-null contract.
                    if (assemblyInfoAssembly != null) return assemblyInfoAssembly.FullName;
                    return null;
                }
            }
            /// <summary>
            /// Kept apart from the assembly version read above, so the two can differ.
            /// </summary>
            public static readonly Version ApplicationVersion = new Version("1.0.0.0");
            /// <summary>
            /// Goes together with SharepointVersionNumber below: 2010 pairs with 14 and 2013 with
            /// 15. Change both at once.
            /// </summary>
            public const int SharepointVersionYear = 2010; // 2010, 2013
            public const double SharepointVersionNumber = 14; // 14, 15

            /// <summary>
            /// Debug mode parameter
            /// </summary>
            public static bool mDebug = false;

            #endregion
        
            #region "Application name"
            /// <summary>
            /// Application name, used as feature name and for LicenseManager
            /// </summary>
            public const string mApplicationName = "CyriRel";

            /// <summary>
            /// Installer identifier. The installer key names further down end with this same value,
            /// so they must be changed along with it.
            /// </summary>
            public const string mInstallerApplicationIdName = "HWE";

            /// <summary>
            /// Application short name
            /// </summary>
            public const string mApplicationShortName = "ZENTETRA";

            /// <summary>
            /// Application Title
            /// </summary>
            public const string mApplicationTitle = "HarePoint Document Preview";

            /// <summary>
            /// Built at type load from the title and the year, with one space between them, so it
            /// always names the target SharePoint year.
            /// </summary>
            public static readonly string mApplicationTitleAndVersion = mApplicationTitle + " " + SharepointVersionYear;
            #endregion
        
            #region "HarePoint AppId (SharePoint solution id)"
            /// <summary>
            /// SharePoint solution ID
            /// </summary>
            public static readonly Guid mApplicationSolutionId = new Guid("a3328755-ca1a-4f34-a0e0-ba51468edf86");

            #endregion
        
            #region "Dialogs titles"
            /// <summary>
            /// For new list item (dialog mode)
            /// </summary>
            public static readonly Dictionary<ListDialogType, string> mListDialogTitles = new Dictionary<ListDialogType, string> { 
                { ListDialogType.New, "New" },
                { ListDialogType.Edit, "Edit" },
                { ListDialogType.Disp, "Display" },
                { ListDialogType.Error, "Error" },
            };
            #endregion
        
            #region "Commands senders"
            /// <summary>
            /// Ribbon sender
            /// </summary>
            public const string mSenderRibbon = "Ribbon";
            /// <summary>
            /// __Page sender
            /// </summary>
            public const string mSenderPage = "__Page";
            /// <summary>
            /// POST event target param name
            /// </summary>
            public const string mPostBackEventTarget = "__EVENTTARGET";
            /// <summary>
            /// POST event argument param name
            /// </summary>
            public const string mPostBackEventArgument = "__EVENTARGUMENT";

            #endregion

            #region "Lists template guids"
            /// <summary>
            /// Null selects the regular list template. ListProperties.mTemplateGuidString copies
            /// this value, so it is null there too.
            /// </summary>
            public static readonly string mListsTemplatesGuidString = null; // Regular
            #endregion
            
            #region "List columns names constants"
            /// <summary>
            /// ID
            /// </summary>
            public const string mListColumnId = "ID";
            /// <summary>
            /// Title
            /// </summary>
            public const string mListColumnTitle = "Title";
            /// <summary>
            /// LinkTitle
            /// </summary>
            public const string mListColumnLinkTitle = "LinkTitle";
            /// <summary>
            /// Item Created
            /// </summary>
            public const string mListColumnItemCreated = "Created";
            /// <summary>
            /// Item Modified
            /// </summary>
            public const string mListColumnItemModified = "Modified";
            /// <summary>
            /// Item Createdby
            /// </summary>
            public const string mListColumnItemCreatedBy = "Author";
            /// <summary>
            /// Item Modified By
            /// </summary>
            public const string mListColumnItemModifiedBy = "Editor";

            /// <summary>
            /// Name prefix for application lists
            /// </summary>
            private const string mListDefinitionNamePrefix = "LD"; // LD <=> List Definition
            #endregion
        
            #region "Access bindings"
            /// <summary>
            /// All access fields
            /// </summary>
            public static readonly BindingFlags mBindingFlagsAll = Enum.GetValues(typeof(BindingFlags)).Cast<BindingFlags>().Aggregate((it1, it2) => it1 | it2);
            #endregion
            #region "Secure keys"
            public static readonly byte[] mKey = new byte[32];
            public static readonly byte[] mVector = new byte[16];
            #endregion

            #region "Workflows: constants for advanced parameter types custom processing"
            /// <summary>
            /// Columns of these types keep encoded data in a common text column. The owning feature
            /// has to supply the encode and decode functions for each type listed.
            /// </summary>
            public static readonly string[] mWorkflowParamTypesExtended = // Each of this types will store encoded data in common text column, please specify data encoding/decoding functions in feature
            {
                "UserMulti", 
                "URL",
                "HybridUser"
            };
            #endregion

            #region "Sharepoint products names and codes"
            /// <summary>
            /// Maps SharePoint product codes to readable product names. Codes are parsed with the
            /// Guid constructor, so upper or lower case makes no difference to the lookup.
            /// </summary>
            public static readonly Dictionary<Guid, string> mSharepointProductsNamesByCodes = new Dictionary<Guid, string>
            {
                { new Guid("BEED1F75-C398-4447-AEF1-E66E1F0DF91E"), "SharePoint Foundation 2010" },
                { new Guid("1328E89E-7EC8-4F7E-809E-7E945796E511"), "Search Server Express 2010" },
                { new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"), "SharePoint Server 2010 Standard Trial" },
                { new Guid("3FDFBCC8-B3E4-4482-91FA-122C6432805C"), "SharePoint Server 2010 Standard" },
                { new Guid("88BED06D-8C6B-4E62-AB01-546D6005FE97"), "SharePoint Server 2010 Enterprise Trial" },
                { new Guid("D5595F62-449B-4061-B0B2-0CBAD410BB51"), "SharePoint Server 2010 Enterprise" },
                { new Guid("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887"), "Search Server 2010 Trial" },
                { new Guid("08460AA2-A176-442C-BDCA-26928704D80B"), "Search Server 2010" },
                { new Guid("84902853-59F6-4B20-BC7C-DE4F419FEFAD"), "Project Server 2010 Trial" },
                { new Guid("ED21638F-97FF-4A65-AD9B-6889B93065E2"), "Project Server 2010" },
                { new Guid("926E4E17-087B-47D1-8BD7-91A394BC6196"), "Office Web Companions 2010" },
                { new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"), "Project Server 2013" },
                { new Guid("BC7BAF08-4D97-462C-8411-341052402E71"), "Project Server 2013 Preview" },
                { new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"), "SharePoint Server 2013" },
                { new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"), "SharePoint Server 2013 Preview" },
                { new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"), "SharePoint Server 2013 Enterprise" },
                { new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"), "SharePoint Server 2013 Enterprise Preview" },
                { new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC"), "Microsoft Office Web Apps Server 2013" },
                { new Guid("9FF54EBC-8C12-47D7-854F-3865D4BE8118"), "SharePoint Foundation 2013" },
                { new Guid("CCD2BE5B-DCB6-4FBE-8087-3E5C82244473"), "SharePoint Foundation 2013 Preview" },
            };
            #endregion

            #region "Workflows initiation settings"
            /// <summary>
            /// These entries repeat product names from the table above word for word. A name
            /// spelled differently will not match.
            /// </summary>
            public static readonly string[] mSharepointProductsNamesAdvancedWorkflowInitiationDataXml = new[]
            {
                "SharePoint Server 2010 Enterprise", 
                "SharePoint Server 2010 Enterprise Trial", 
                "SharePoint Foundation 2013",
                "SharePoint Foundation 2013 Preview",
            };
            #endregion

            #region "Installer keys"
            /// <summary>
            /// The name ends with the installer identifier held in mInstallerApplicationIdName.
            /// </summary>
            public static readonly string mInstallerFullRemovingKeyName = "harepoint_installer_removedata_HWE";
            /// <summary>
            /// Value expected under the key above to request full data removal.
            /// </summary>
            public static readonly string mInstallerFullRemovingKeyValue = "Remove";
            /// <summary>
            /// Also ends with the installer identifier.
            /// </summary>
            public static readonly string mInstallerActionKeyName = "harepoint_installer_action_HWE";
            #endregion
        
            #region "Pages parameters names"
            /// <summary>
            /// Query and form parameter names shared by pages, menus and popups.
            /// </summary>
            public static class PageParametersNames
            {
                /// <summary>
                /// Must be empty in almost all cases, is mandatory in list item popup
                /// If it's not empty, in Init event static variables will be taken from cache using this guid, without detection current context (AIS mode etc)
                /// (useful for list item dialogs windows, because othevrwise it's impossible to determine context used)
                /// </summary>
                public const string mStaticVariablesGuid = "StaticVariablesGuid";
                /// <summary>
                /// Begins with the application short name, which keeps this action parameter apart
                /// from other custom actions.
                /// </summary>
                public const string mMenuParamAction = "ZENTETRACustomAction";
                public const string mMenuParamListGuid = "ListId";
                public const string mMenuParamListItemId = "ItemId";
                public const string mMenuParamSourceUrl = "Source";
                
                /// <summary>
                /// Same text as mListColumnId, because the popup passes the item by its ID column.
                /// </summary>
                public const string mListItemPopUpListItemId = "ID";
                /// <summary>
                /// Parameter that marks a page as opened in dialog mode.
                /// </summary>
                public const string mListItemPopUpIsDialogMode = "IsDlg";
                public const string mListItemUrl = "URL";
            }
            #endregion

            #region "Application configuration lists"
            public static class ListProperties
            {
                /// <summary>
                /// Suffix shared by the title, the template name and the path below.
                /// </summary>
                private const string mPostFix = "Properties";
                /// <summary>
                /// Example: the title followed by a space and then "Properties".
                /// </summary>
                public const string mTitle = mApplicationTitle + " " + mPostFix;

                /// <summary>
                /// Uses readonly rather than const because string.Replace cannot run at compile
                /// time. Example: "LD" + "ZENTETRA" + "Properties" gives "LDZENTETRAProperties".
                /// Any spaces are removed, so the name is always one word.
                /// </summary>
                public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(" ", "");
                /// <summary>
                /// The path keeps the spaces of the title, so any code that builds URLs from it has
                /// to encode them.
                /// </summary>
                public const string mPath = "/Lists/" + mApplicationTitle + " " + mPostFix;
                public const string mColumnKey = "key";
                public const string mColumnValue = "value";
                /// <summary>
                /// Copied when the type loads, so it carries the null of mListsTemplatesGuidString.
                /// </summary>
                public static readonly string mTemplateGuidString = mListsTemplatesGuidString;
            }
            #endregion
    
            #region "Logging"
            /// <summary>
            /// The Windows event log name. It must stay in the singular form.
            /// </summary>
            public const string mLogOSApplicationName = "Application"; // Must not be pluralized, specified by Microsoft
            #endregion
        }
    }
