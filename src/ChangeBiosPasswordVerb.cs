/*
 * Options of the hidden changeBiosPassword verb for CommandLine: the current BIOS password is
 * required, and verbose output is an optional switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("changeBiosPassword", HelpText = "Change the BIOS password when it is expired.", Hidden = true)]
    class ChangeBiosPasswordVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }

        [Option('p', "password", Required = true, HelpText = "Current BIOS password.")]
        public string Password { get; set; }
    }
}
