/*
 * Options of the hidden installcloud verb for CommandLine, taking only the optional verbose
 * switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("installcloud", HelpText = "Download the Zallario Cloud agent.", Hidden = true)]
    class InstallCloudVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
