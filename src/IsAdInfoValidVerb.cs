/*
 * Options of the hidden isAdInfoValid verb for CommandLine, which takes only the optional verbose
 * switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("isAdInfoValid", HelpText = "Check whether the Active Directory information belongs to this computer.", Hidden = true)]
    class IsAdInfoValidVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
