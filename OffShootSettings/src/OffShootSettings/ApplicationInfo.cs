using System;
using System.Reflection;
using log4net;

namespace OffShootSettings
{
    /// <summary>
    /// Provides an abstraction for application-level information including version and location.
    /// </summary>
    internal static class ApplicationInfo
    {
        /// <summary>Gets the application version from the assembly metadata.</summary>
        public static Version ApplicationVersion
        {
            get
            {
                // The assembly is resolved once and cached; later reads reuse it, so the entry
                // assembly at the first call decides the version for the rest of the process.
                if (_assembly == null)
                {
                    _assembly = GetAssembly();
                }

                // Version can be null if the assembly declares none; callers receive that null
                // unchanged.
                return _assembly.GetName().Version;
            }
        }

        /// <summary>Gets the full path of the running process's executable.</summary>
        public static string ApplicationLocation
        {
            get
            {
                // Environment.ProcessPath is the host executable, which can differ from the
                // assembly location when running under a launcher; it may also be null.
                return Environment.ProcessPath;
            }
        }

        /// <summary>
        /// Resolves the most appropriate assembly, preferring the entry assembly, then the executing assembly, then the caller.
        /// </summary>
        private static Assembly GetAssembly()
        {
            Assembly assembly = null;
            // GetEntryAssembly returns null when called from unmanaged hosts or some test runners,
            // hence the fallbacks.
            if (Assembly.GetEntryAssembly() != null)
            {
                assembly = Assembly.GetEntryAssembly();
            }
            else if (Assembly.GetExecutingAssembly() != null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }
            else
            {
                assembly = Assembly.GetCallingAssembly();
            }
            return assembly;
        }

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static Assembly _assembly = null;
    }
}
