/*
 * Options of the run verb, shown in help, which takes only the optional verbose switch.
 */
using CommandLine;

namespace Tulpep.EvneRix
{
    [Verb("run", HelpText = "Run the agent: check the directory now and every hour until Ctrl+C.")]
    class RunVerb
    {
        [Option("verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }
    }
}
