using System.Collections.Generic;

namespace Tulpep.Zallario.Utils.Entities
{
    /// <summary>
    /// The computer object and its zallario-* attributes; the expiration times are FILETIMEs (UTC) as text.
    /// </summary>
    public class AdComputer
    {
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string BiosVersion { get; set; }
        public string AgentVersion { get; set; }
        public string LastExecution { get; set; }
        public string BootOrder { get; set; }
        public string BiosPassword { get; set; }
        public string BiosPasswordExpires { get; set; }
        public List<string> BiosPasswordHistory { get; set; }
    }
}
