/*
 * Result of CheckPasswordIsValid, carrying the directory's password for the computer.
 */
namespace Tulpep.Zallario.Utils.Entities
{
    public class BiosPasswordValidation
    {
        public bool HasPasswordInBios { get; set; }
        public bool IsValid { get; set; }
        public string AdPassword { get; set; }
    }
}
