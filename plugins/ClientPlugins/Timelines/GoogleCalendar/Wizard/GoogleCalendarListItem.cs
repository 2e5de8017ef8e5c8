/*
 * Holds one calendar row for a bound list in the setup wizard. Only IsChecked raises
 * PropertyChanged, and only when its value changes, so the tick box follows it. Id, Summary,
 * Description and BackgroundColor raise nothing, so changing them after binding does not refresh
 * the view.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Media;

    /// <summary>
    /// One calendar row in the setup wizard; IsChecked decides whether the calendar is shown.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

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

        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public Brush BackgroundColor { get; set; }

        /// <summary>
        /// CallerMemberName fills in IsChecked when this is called from that setter with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = default)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
