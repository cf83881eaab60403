/*
 * Options of the hidden changeBootOrder verb for CommandLine: the current BIOS password is
 * required, and verbose output is an optional switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("changeBootOrder", HelpText = "Apply the boot order from Active Directory.", Hidden = true)]
    class ChangeBootOrderVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }

        [Option('p', "password", Required = true, HelpText = "Current BIOS password.")]
        public string Password { get; set; }
    }
}
