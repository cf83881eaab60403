/*
 * Options of the uninstall verb, shown in help, taking only the optional verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("uninstall", HelpText = "Stop and remove the Zallario service.")]
    class UninstallVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
