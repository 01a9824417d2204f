/*
 * Builds a log file header for log4net. UTC and local time stamps are taken fresh on every read,
 * while a machine and assembly block is computed once and cached in _headerStatic. The cached
 * block holds the executing assembly version, machine name, OS, user and the file version of each
 * DLL in the application base directory, sorted by name. Any exception while building returns an
 * error line in place of the header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Layout;



namespace GardaVia.Logging
{
    /// <summary>
    /// Custom header pattern layout for file log4net logger.
    /// Only to be added to file appenders.
    /// </summary>
    public class ZenlerelHeaderPatternLayout : PatternLayout
    {
        /// <summary>
        /// Stays null until the first Header read. An empty build result would be rebuilt on every
        /// later read.
        /// </summary>
        private string _headerStatic = null;

        /// <summary>
        /// Forces the header to show the local and utc time with the default details.
        /// </summary>
        public override string Header
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_headerStatic))
                        _headerStatic = BuildHeaderStatic();

                    var header = new StringBuilder();
                    header.AppendLine("****************************************************************************************************");
                    header.AppendLine(string.Format("UTC Time: {0}", DateTime.UtcNow));
                    header.AppendLine(string.Format("LOCAL TIME: {0}", DateTime.Now));
                    header.Append(_headerStatic);
                    header.AppendLine("****************************************************************************************************");

                    return header.ToString();
                }
                catch (Exception e)
                {
                    return "Error building header: " + e.Message;
                }
            }
            // The setter stores the value in the base layout, but the getter never reads it, so a
            // configured header is replaced by the generated one.
            set => base.Header = value;
        }

        private string BuildHeaderStatic()
        {
            var asm = Assembly.GetExecutingAssembly();
            var asmVersion = asm.GetName().Version;
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var di = new DirectoryInfo(baseDirectory);
            // Only the top level of the base directory is scanned. A DLL with no version resource
            // shows an empty value after VERSION.
            var dllFiles = di.GetFiles("*.dll").OrderBy(f => f.Name);

            var header = new StringBuilder();
            header.AppendLine(string.Format("VERSION: {0}", asmVersion));
            header.AppendLine("CREATED BY: Example Vendor, LLC");
            header.AppendLine("CONTACT: info@vendor.example");
            header.AppendLine("www.vendor.example");
            header.AppendLine("COMPUTER NAME: " + Environment.MachineName);
            header.AppendLine(string.Format("COMPUTER OS: {0}", Environment.OSVersion));
            header.AppendLine("USERNAME: " + Environment.UserDomainName + "\\" + Environment.UserName); // username: MYCOMPANY\MyUserName
            foreach (var fi in dllFiles)
                header.AppendLine("\t\tFILE: " + fi.Name + " VERSION: " + FileVersionInfo.GetVersionInfo(fi.FullName).FileVersion);

            return header.ToString();
        }
    }
}
