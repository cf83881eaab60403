/*
 * Declares the hidden reportDetailsToAd verb: a required agentVersion option carries the version
 * to report, and an optional verbose switch asks for verbose output.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("reportDetailsToAd", HelpText = "Report the computer details to Active Directory.", Hidden = true)]
    class ReportDetailsToAdVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Long name agentVersion: CommandLineParser's built-in --version would swallow "version".
        /// </summary>
        [Option("agentVersion", Required = true, HelpText = "Agent version to report.")]
        public string version { get; set; }
    }
}
