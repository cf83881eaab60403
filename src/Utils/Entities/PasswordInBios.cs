/*
 * Supervisor password state read from the firmware, or the error text when HasError.
 */
namespace Tulpep.Zallario.Utils.Entities
{
    public class PasswordInBios
    {
        public bool HasError { get; set; }
        public string Output { get; set; }
    }
}
