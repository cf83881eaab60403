/*
 * Options of the hidden checkIfBiosHasPassword verb for CommandLine, which takes only the optional
 * verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("checkIfBiosHasPassword", HelpText = "Check whether the BIOS has a supervisor password.", Hidden = true)]
    class CheckIfBiosHasPasswordVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
