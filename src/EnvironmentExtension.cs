/*
 * Thin static wrappers over the working directory and main executable path, used by ShimLoader to
 * locate its configuration file.
 */
using System.IO;
using System.Diagnostics;

namespace Ralvotor.QuotesMgr
{
    static class EnvironmentExtension
    {
        public static string GetCurrentDirectory()
        {
            return Directory.GetCurrentDirectory();
        }

        public static string GetMainModuleLocation()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }
    }

}
