using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace Ralvotor.QuotesMgr
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.quotes-vendor.example/quotesmanager")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.quotes-vendor.example/quotesmanager", IsNullable=false)]
    public class properties
    {
        
        private property[] propertyField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("property")]
        public property[] property
        {
            get
            {
                return this.propertyField;
            }
            set
            {
                this.propertyField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.quotes-vendor.example/quotesmanager")]
    public class property
    {
        
        private string nameField;
        
        private string valueField;


        /// <remarks/>
        [System.Xml.Serialization.XmlAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttribute()]
        public string value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }



	/// <summary>
	/// Dynamically loads the dll.
	/// </summary>
	internal static class ShimLoader
	{
        static ShimLoader()
        {
            string mainModuleFolderPath = Path.GetDirectoryName(EnvironmentExtension.GetMainModuleLocation());
            string configFilePath = Path.Combine(EnvironmentExtension.GetCurrentDirectory(), CONFIGURATION_FILE_NAME);
            if (File.Exists(configFilePath))
            {
                //since .net core 1.0 getting executing assemblies location doesn't possible, see
                //https://github.com/dotnet/corefx/issues/9064 and
                //https://msdn.microsoft.com/en-us/library/microsoft.dotnet.platformabstractions.iapplicationenvironment(v=vs.110).aspx
                loadNativeLibraries(configFilePath);
            }
            else
            {
                configFilePath = Path.Combine(mainModuleFolderPath, CONFIGURATION_FILE_NAME);
                if (File.Exists(configFilePath))
                {
                    loadNativeLibraries(configFilePath);
                }
            }
        }

        internal static void load()
		{
			//do nothing. Actual initialization done in static constructor.
		}

        private static void loadNativeLibraries(string configFilePath)
        {
            XmlSerializer xmlSerializer = null;
            try
            {
                xmlSerializer = new XmlSerializer(typeof(properties));
            }
            catch (FileNotFoundException)
            {
                //do nothing
            }

            properties props = null;
            using (FileStream fs = File.OpenRead(configFilePath))
            {
                props = (properties)xmlSerializer.Deserialize(fs);
            }

            string architectureFolderNamePropertyName = isX64Process() ? X64_FOLDER_PATH_PROPERTY_NAME : X86_FOLDER_PATH_PROPERTY_NAME;

            var folder = getProperty(architectureFolderNamePropertyName, props);
            if (folder == null)
            {
                throw new QuotesManagerError(string.Format("Configuration property \"{0}\" undefined. Configuration file path - \"{1}\"", architectureFolderNamePropertyName, configFilePath));
            }

            if (String.IsNullOrEmpty(folder.value))
            {
                throw new QuotesManagerError(string.Format("Configuration property \"{0}\" value required. Configuration file path - \"{1}\"", architectureFolderNamePropertyName, configFilePath));
            }

            string binariesFolderPath = folder.value;
            bool isRootedPath = false;
            try
            {
                isRootedPath = Path.IsPathRooted(binariesFolderPath);
            }
            catch (ArgumentException)
            {
                throw new QuotesManagerError(string.Format("Configuration property \"{0}\" value contains invalid symbols.", architectureFolderNamePropertyName));
            }

            string binariesAbsoluteFolderPath = isRootedPath ? binariesFolderPath : Path.Combine(Path.GetDirectoryName(configFilePath), binariesFolderPath);

            //Path.IsPathRooted doesn't work as expected with UNC network names
            if (!Directory.Exists(binariesAbsoluteFolderPath))
            {
                throw new QuotesManagerError(string.Format("\"{0}\" not exists. Binaries folder path - \"{1}\". Configuration file path - \"{2}\"", architectureFolderNamePropertyName, binariesAbsoluteFolderPath, configFilePath));
            }

            //load native library
            StringBuilder sb = new StringBuilder(1024);
            GetDllDirectory(sb.Capacity, sb);
            SetDllDirectory(binariesAbsoluteFolderPath);
            try
            {
                if (IntPtr.Zero == LoadLibrary(SHIM_DLL_FILE_NAME))
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new QuotesManagerError(string.Format("Cannot load library \"{0}\". Win32 Error Code - {1}", SHIM_DLL_FILE_NAME, error));
                }
            }
            finally
            {
                SetDllDirectory(sb.ToString());
            }
        }

        private static bool isX64Process()
        {
            return IntPtr.Size == 8;
        }

        private static property getProperty(string sName, properties props)
        {
            for (int i = 0; i < props.property.Length; i++)
            {
                property prop = props.property[i];
                if (String.Compare(sName, prop.name) == 0)
                {
                    return prop;
                }
            }

            return null;
        }

        #region kernel32.dll
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool SetDllDirectory(string lpPathName);

		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern int GetDllDirectory(int iLength, StringBuilder sb);
		#endregion

        private const string X86_FOLDER_PATH_PROPERTY_NAME = "x86-folder-path";
        private const string X64_FOLDER_PATH_PROPERTY_NAME = "x64-folder-path";

        private const string CONFIGURATION_FILE_NAME = "quotesmgr2_net.config";
        private const string SHIM_DLL_FILE_NAME = "quotesmgr2_shim.dll";
	}
}
