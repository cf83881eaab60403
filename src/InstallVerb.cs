/*
 * Options of the install verb, shown in help, taking only the optional verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("install", HelpText = "Install and start the Zallario service.")]
    class InstallVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
