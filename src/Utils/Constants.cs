/*
 * Fixes where the service and agent executables live under the machine-wide application data
 * folder, their .old side paths, two temporary download paths, and one response prefix.
 */
using System;
using System.IO;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Paths of the installed service and prefixes that the agent's callers parse.
    /// </summary>
    public static class Constants
    {
        public const string BoardegentCloudResponse = "BoardegentCloudResponse:";

        public static readonly string ServiceInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zallario");
        public static readonly string AgentInstallPath = Path.Combine(ServiceInstallPath, "BGAgent.exe");
        /// <summary>
        /// Each .old path appends the suffix to the full file name, so it sits in the same folder
        /// as the file it names.
        /// </summary>
        public static readonly string AgentInstallOldTempPath = AgentInstallPath + ".old";
        public static readonly string ServicePath = Path.Combine(ServiceInstallPath, "ZallarioService.exe");
        public static readonly string ServiceTempPath = ServicePath + ".old";
        public static readonly string ServiceXMLPath = Path.Combine(ServiceInstallPath, "ZallarioService.xml");

        /// <summary>
        /// These are built from Path.GetTempPath once, when the class is first used, under a
        /// subfolder of the temporary folder.
        /// </summary>
        public static readonly string AgentUpdateTempPath = Path.Combine(Path.GetTempPath(), "Zallario", "EvneRix.exe");
        public static readonly string CloudAgentDownloadPath = Path.Combine(Path.GetTempPath(), "Zallario", "ZallarioCloudSetup.exe");
    }
}
