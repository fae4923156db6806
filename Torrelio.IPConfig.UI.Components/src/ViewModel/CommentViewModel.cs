/*
 * Holds one editable comment string and raises a change notification whenever it is set to a
 * different value.
 */
using GalaSoft.MvvmLight;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class CommentViewModel : ViewModelBase
    {
        private string comment;
        public string Comment {
            get { return this.comment; }
            set { this.Set(ref this.comment, value); }
        }
    }
}
