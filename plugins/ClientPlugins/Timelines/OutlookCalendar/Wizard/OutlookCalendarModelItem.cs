/*
 * Wraps a calendar folder with a checked flag for data binding, raising PropertyChanged with the
 * changed property's name only when a setter receives a different value. The folder is compared by
 * reference, so assigning an equal but distinct object still notifies.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Annotations;

    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;
        
        private OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked
        {
            get => this.isChecked;
            set
            {
                if (this.isChecked == value)
                    return;

                this.isChecked = value;
                this.OnPropertyChanged();
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => this.outlookCalendarFolder;
            set
            {
                if (ReferenceEquals(this.outlookCalendarFolder, value))
                    return;

                this.outlookCalendarFolder = value;
                this.OnPropertyChanged();
            }
        }

        [NotifyPropertyChangedInvocator]
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = default)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged = delegate { };
    }
}
