namespace Renlarex.Shared.Elster.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renlarex.Shared.Elster.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string ErrorAGSFileNoExist
        {
            get
            {
                return ResourceManager.GetString("ErrorAGSFileNoExist", resourceCulture);
            }
        }

        internal static string ErrorAGSNotFound
        {
            get
            {
                return ResourceManager.GetString("ErrorAGSNotFound", resourceCulture);
            }
        }

        internal static string ErrorCreateKeyFiles
        {
            get
            {
                return ResourceManager.GetString("ErrorCreateKeyFiles", resourceCulture);
            }
        }

        internal static string ErrorCreateKeyParam
        {
            get
            {
                return ResourceManager.GetString("ErrorCreateKeyParam", resourceCulture);
            }
        }

        internal static string ErrorDataTypeVersion
        {
            get
            {
                return ResourceManager.GetString("ErrorDataTypeVersion", resourceCulture);
            }
        }

        internal static string ErrorDataXMLEmpty
        {
            get
            {
                return ResourceManager.GetString("ErrorDataXMLEmpty", resourceCulture);
            }
        }

        internal static string ErrorELMA5DataNumberWrong
        {
            get
            {
                return ResourceManager.GetString("ErrorELMA5DataNumberWrong", resourceCulture);
            }
        }

        internal static string ErrorEricFileNotExists
        {
            get
            {
                return ResourceManager.GetString("ErrorEricFileNotExists", resourceCulture);
            }
        }

        internal static string ErrorETINCreate
        {
            get
            {
                return ResourceManager.GetString("ErrorETINCreate", resourceCulture);
            }
        }

        internal static string ErrorFileNotExists
        {
            get
            {
                return ResourceManager.GetString("ErrorFileNotExists", resourceCulture);
            }
        }

        internal static string ErrorFileUpdateDownload
        {
            get
            {
                return ResourceManager.GetString("ErrorFileUpdateDownload", resourceCulture);
            }
        }

        internal static string ErrorFileUpdateServerAnreachable
        {
            get
            {
                return ResourceManager.GetString("ErrorFileUpdateServerAnreachable", resourceCulture);
            }
        }

        internal static string ErrorFileUpdateService
        {
            get
            {
                return ResourceManager.GetString("ErrorFileUpdateService", resourceCulture);
            }
        }

        internal static string ErrorFileUpdateUnknown
        {
            get
            {
                return ResourceManager.GetString("ErrorFileUpdateUnknown", resourceCulture);
            }
        }

        internal static string ErrorFreeELSTERLibrary
        {
            get
            {
                return ResourceManager.GetString("ErrorFreeELSTERLibrary", resourceCulture);
            }
        }

        internal static string ErrorInternetConnectionFails
        {
            get
            {
                return ResourceManager.GetString("ErrorInternetConnectionFails", resourceCulture);
            }
        }

        internal static string ErrorInternetConnectionFailsProxy
        {
            get
            {
                return ResourceManager.GetString("ErrorInternetConnectionFailsProxy", resourceCulture);
            }
        }

        internal static string ErrorInternetConnectionFailsProxyAuthenficationNotSupported
        {
            get
            {
                return ResourceManager.GetString("ErrorInternetConnectionFailsProxyAuthenficationNotSupported", resourceCulture);
            }
        }

        internal static string ErrorLicense
        {
            get
            {
                return ResourceManager.GetString("ErrorLicense", resourceCulture);
            }
        }

        internal static string ErrorLoadELSTERLibrary
        {
            get
            {
                return ResourceManager.GetString("ErrorLoadELSTERLibrary", resourceCulture);
            }
        }

        internal static string ErrorMasterFileNotExist
        {
            get
            {
                return ResourceManager.GetString("ErrorMasterFileNotExist", resourceCulture);
            }
        }

        internal static string ErrorMasterFileNotSet
        {
            get
            {
                return ResourceManager.GetString("ErrorMasterFileNotSet", resourceCulture);
            }
        }

        internal static string ErrorMissingSignatrkartenLib
        {
            get
            {
                return ResourceManager.GetString("ErrorMissingSignatrkartenLib", resourceCulture);
            }
        }

        internal static string ErrorMissingTaxOffice
        {
            get
            {
                return ResourceManager.GetString("ErrorMissingTaxOffice", resourceCulture);
            }
        }

        internal static string ErrorMissingTaxOfficeData
        {
            get
            {
                return ResourceManager.GetString("ErrorMissingTaxOfficeData", resourceCulture);
            }
        }

        internal static string ErrorNDTicketCreate
        {
            get
            {
                return ResourceManager.GetString("ErrorNDTicketCreate", resourceCulture);
            }
        }

        internal static string ErrorNumberLicense
        {
            get
            {
                return ResourceManager.GetString("ErrorNumberLicense", resourceCulture);
            }
        }

        internal static string ErrorParam
        {
            get
            {
                return ResourceManager.GetString("ErrorParam", resourceCulture);
            }
        }

        internal static string ErrorPathNotExist
        {
            get
            {
                return ResourceManager.GetString("ErrorPathNotExist", resourceCulture);
            }
        }

        internal static string ErrorPDFFilePath
        {
            get
            {
                return ResourceManager.GetString("ErrorPDFFilePath", resourceCulture);
            }
        }

        internal static string ErrorPDFViewerNotExist
        {
            get
            {
                return ResourceManager.GetString("ErrorPDFViewerNotExist", resourceCulture);
            }
        }

        internal static string ErrorPrintTaxType
        {
            get
            {
                return ResourceManager.GetString("ErrorPrintTaxType", resourceCulture);
            }
        }

        internal static string ErrorProxyParam
        {
            get
            {
                return ResourceManager.GetString("ErrorProxyParam", resourceCulture);
            }
        }

        internal static string ErrorProxyPort
        {
            get
            {
                return ResourceManager.GetString("ErrorProxyPort", resourceCulture);
            }
        }

        internal static string ErrorTaxNumber
        {
            get
            {
                return ResourceManager.GetString("ErrorTaxNumber", resourceCulture);
            }
        }

        internal static string ErrorTaxPeriod
        {
            get
            {
                return ResourceManager.GetString("ErrorTaxPeriod", resourceCulture);
            }
        }

        internal static string ErrorTaxType
        {
            get
            {
                return ResourceManager.GetString("ErrorTaxType", resourceCulture);
            }
        }

        internal static string ErrorTaxTypeNotSet
        {
            get
            {
                return ResourceManager.GetString("ErrorTaxTypeNotSet", resourceCulture);
            }
        }

        internal static string ErrorTaxYear
        {
            get
            {
                return ResourceManager.GetString("ErrorTaxYear", resourceCulture);
            }
        }

        internal static string ErrorXMLParse
        {
            get
            {
                return ResourceManager.GetString("ErrorXMLParse", resourceCulture);
            }
        }

        internal static string ErrorXMLString
        {
            get
            {
                return ResourceManager.GetString("ErrorXMLString", resourceCulture);
            }
        }

        internal static string ErrorXSLFileNoExist
        {
            get
            {
                return ResourceManager.GetString("ErrorXSLFileNoExist", resourceCulture);
            }
        }

        internal static string ErrorZMA
        {
            get
            {
                return ResourceManager.GetString("ErrorZMA", resourceCulture);
            }
        }

        internal static string ErrorZMAW
        {
            get
            {
                return ResourceManager.GetString("ErrorZMAW", resourceCulture);
            }
        }

        internal static string ErrorZMProductLine
        {
            get
            {
                return ResourceManager.GetString("ErrorZMProductLine", resourceCulture);
            }
        }
    }
}
