/*
 * Holds the current password, an optional new password and the flag that chooses whether to change
 * it. Each setter raises a notification only when the value differs.
 */
using GalaSoft.MvvmLight;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class PasswordViewModel : ViewModelBase
    {
        private string password;
        public string Password {
            get { return this.password; }
            set { this.Set(ref this.password, value); }
        }

        private string newPassword;
        public string NewPassword {
            get { return this.newPassword; }
            set { this.Set(ref this.newPassword, value); }
        }

        /// <summary>
        /// Apply reads NewPassword only when this flag is true.
        /// </summary>
        private bool changePassword;
        public bool ChangePassword
        {
            get { return this.changePassword; }
            set { Set(ref this.changePassword, value); }
        }
    }
}
