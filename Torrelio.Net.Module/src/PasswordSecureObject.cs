namespace Torrelio.Net.Module
{
    /// <summary>
    /// A password used as a module's authentication.
    /// </summary>
    public class PasswordSecureObject
    {
        public PasswordSecureObject(string password)
        {
            PasswordAsString = password;
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string PasswordAsString { get; }
    }
}
