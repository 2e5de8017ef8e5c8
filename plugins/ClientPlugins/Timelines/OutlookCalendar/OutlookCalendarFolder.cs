/*
 * Holds a calendar folder's name and identifier as settable strings.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public string Name { get; set; }
    public string Id { get; set; }
}
