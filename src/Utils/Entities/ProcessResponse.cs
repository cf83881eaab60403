/*
 * Exit code and captured output streams of a process; both texts start empty rather than null.
 */
namespace Tulpep.Zallario.Utils.Entities
{
    public class ProcessResponse
    {
        public int ExitCode { get; set; }
        public string StdOutput { get; set; } = string.Empty;
        public string StdError { get; set; } = string.Empty;
    }
}
