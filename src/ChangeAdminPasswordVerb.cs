/*
 * Declares the hidden changeUserPassword command-line verb for the CommandLine parser, with a
 * verbose flag and an -e/--expirate flag.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("changeUserPassword", HelpText = "Execute change admin password.", Hidden = true)]
    class ChangeAdminPasswordVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }

        [Option('e', "expirate", Required = false, HelpText = "Set output to verbose messages.")]
        public bool ExpirateNow { get; set; }
    }
}
