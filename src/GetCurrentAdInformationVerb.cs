/*
 * Options of the hidden getCurrentAdInformation verb for CommandLine, which takes only the
 * optional verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("getCurrentAdInformation", HelpText = "Get the current information from Active Directory.", Hidden = true)]
    class GetCurrentAdInformationVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
