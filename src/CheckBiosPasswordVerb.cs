/*
 * Options of the hidden checkBiosPassword verb for CommandLine, which takes only the optional
 * verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("checkBiosPassword", HelpText = "Check whether the BIOS password in Active Directory is valid.", Hidden = true)]
    class CheckBiosPasswordVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
