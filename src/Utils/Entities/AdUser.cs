namespace Tulpep.Zallario.Utils.Entities
{
    /// <summary>
    /// The LAPS record of the computer's local administrator. PasswordExpires is a FILETIME (UTC) as text.
    /// </summary>
    public class AdUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PasswordExpires { get; set; }
    }
}
