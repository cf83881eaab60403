using System.IO;

namespace Tulpep.Zallario.Utils.Helpers
{
    public class FileHelper
    {
        private Logging _logging;

        public FileHelper(Logging logging)
        {
            _logging = logging;
        }

        /// <summary>
        /// Reads a stream of unknown length to its end.
        /// </summary>
        public byte[] ReadAllBytes(BinaryReader reader)
        {
            using (var memoryStream = new MemoryStream())
            {
                reader.BaseStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
