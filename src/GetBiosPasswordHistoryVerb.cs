/*
 * Options of the hidden getBiosPasswordHistory verb for CommandLine, which takes only the optional
 * verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("getBiosPasswordHistory", HelpText = "Get the BIOS password history from Active Directory.", Hidden = true)]
    class GetBiosPasswordHistoryVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
