/*
 * Pairs the local administrator record with the computer record.
 */
namespace Tulpep.Zallario.Utils.Entities
{
    public class AdInformation
    {
        public AdUser User { get; set; }
        public AdComputer Computer { get; set; }
    }
}
