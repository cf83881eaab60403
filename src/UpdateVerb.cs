/*
 * Options of the hidden update verb for CommandLine, which takes only the optional verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("update", HelpText = "Download the latest agent when it is newer than this one.", Hidden = true)]
    class UpdateVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
