/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects with groups attached. GetEvents attaches to a running Outlook or starts one, and builds
 * group objects from the namespace categories. For each requested calendar it restricts the items
 * to the from/to range, walks them with GetFirst/GetNext, clips their times and assigns a group:
 * by subject when useCategories is true, otherwise by the first category or the calendar's own
 * default group. OutlookGroups holds the category groups plus that per-calendar default group,
 * which must be set before GetGroup is called. GetAllCalendarFolders walks the folder tree and
 * lists calendar folders as slash-joined paths with their entry IDs, releasing COM references
 * explicitly as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A group list with one distinguished member, the default group, which is also kept inside the
    /// list so lookups by name can return it.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Starts as null, so GetGroup throws until SetDefaultGroup has been called at least once.
        /// </summary>
        private Group _defaultGroup;

        public Group DefaultGroup
        {
            get { return _defaultGroup; }
        }

        /// <summary>
        /// Swaps the default group, keeping at most one default in the list. GetEvents calls this
        /// once per calendar, so each calendar's group replaces the previous calendar's group both
        /// here and in the list. On the first call _defaultGroup is null and Contains finds nothing
        /// to remove.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);
            
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }
        
        /// <summary>
        /// Translates an Outlook category color value into the packed color used by groups. Any
        /// value not listed in the switch throws ArgumentOutOfRangeException. The category loop in
        /// GetEvents does not catch this exception, so it propagates out of GetEvents.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case (int) ColorHelper.OutlookColors.olColorDarkBlue:
                    return ColorHelper.RgbValuesToColor(0x51, 0x51, 0x7D);
                case (int) ColorHelper.OutlookColors.olColorDarkGreen:
                    return ColorHelper.RgbValuesToColor(0x7C, 0xAD, 0x69);
                case (int) ColorHelper.OutlookColors.olColorDarkOrange:
                    return ColorHelper.RgbValuesToColor(0xF1, 0xB6, 0x7D);
                case (int) ColorHelper.OutlookColors.olColorDarkPeach:
                    return ColorHelper.RgbValuesToColor(0xC8, 0xA3, 0x57);
                case (int) ColorHelper.OutlookColors.olColorDarkPurple:
                    return ColorHelper.RgbValuesToColor(0xCC, 0x88, 0xCC);
                case (int) ColorHelper.OutlookColors.olColorDarkRed:
                    return ColorHelper.RgbValuesToColor(0xD0, 0x5B, 0x63);
                case (int) ColorHelper.OutlookColors.olColorDarkSkyBlue:
                    return ColorHelper.RgbValuesToColor(0x85, 0xAC, 0xAC);
                case (int) ColorHelper.OutlookColors.olColorDarkTeal:
                    return ColorHelper.RgbValuesToColor(0x4F, 0xC0, 0xBC);
                case (int) ColorHelper.OutlookColors.olColorDarkYellow:
                    return ColorHelper.RgbValuesToColor(0xC8, 0xB2, 0x77);

                case (int) ColorHelper.OutlookColors.olColorBlue:
                    return ColorHelper.RgbValuesToColor(0x4B, 0x4B, 0xDD);
                case (int) ColorHelper.OutlookColors.olColorGreen:
                    return ColorHelper.RgbValuesToColor(0xB9, 0xE8, 0x7C);
                case (int) ColorHelper.OutlookColors.olColorOrange:
                    return ColorHelper.RgbValuesToColor(0xFF, 0xCC, 0x99);
                case (int) ColorHelper.OutlookColors.olColorPeach:
                    return ColorHelper.RgbValuesToColor(0xFF, 0xCE, 0x4B);
                case (int) ColorHelper.OutlookColors.olColorPurple:
                    return ColorHelper.RgbValuesToColor(0xFF, 0x88, 0xFF);
                case (int) ColorHelper.OutlookColors.olColorRed:
                    return ColorHelper.RgbValuesToColor(0xFF, 0x5B, 0x6A);
                case (int) ColorHelper.OutlookColors.olColorSkyBlue:
                    return ColorHelper.RgbValuesToColor(0xCC, 0xF5, 0xF5);
                case (int) ColorHelper.OutlookColors.olColorTeal:
                    return ColorHelper.RgbValuesToColor(0x7C, 0xE3, 0xDE);
                case (int) ColorHelper.OutlookColors.olColorYellow:
                    return ColorHelper.RgbValuesToColor(0xF2, 0xED, 0x8F);

                case (int) ColorHelper.OutlookColors.olColorBlack:
                    return ColorHelper.RgbValuesToColor(0x28, 0x28, 0x28);
                case (int) ColorHelper.OutlookColors.olColorDarkGray:
                    return ColorHelper.RgbValuesToColor(0x29, 0x29, 0x29);
                case (int) ColorHelper.OutlookColors.olColorGray:
                    return ColorHelper.RgbValuesToColor(0x2A, 0x2A, 0x2A);
                case (int) ColorHelper.OutlookColors.olColorWhite:
                    return ColorHelper.RgbValuesToColor(0xAD, 0xAD, 0xAD);

                case (int) ColorHelper.OutlookColors.olColorGold:
                    return ColorHelper.RgbValuesToColor(0x90, 0x00, 0x24);
                case (int) ColorHelper.OutlookColors.olColorOlive:
                    return ColorHelper.RgbValuesToColor(0x40, 0x72, 0x3A);
                case (int) ColorHelper.OutlookColors.olColorMaroon:
                    return ColorHelper.RgbValuesToColor(0x30, 0x00, 0x6C);
                case (int) ColorHelper.OutlookColors.olColorIceBlue:
                    return ColorHelper.RgbValuesToColor(0x0E, 0x0E, 0x36);
                case (int) ColorHelper.OutlookColors.olColorSteel:
                    return ColorHelper.RgbValuesToColor(0x42, 0x4F, 0x54);
                case (int) ColorHelper.OutlookColors.olColorPaleGreen:
                    return ColorHelper.RgbValuesToColor(0x22, 0x60, 0x49);
                case (int) ColorHelper.OutlookColors.olColorPink:
                    return ColorHelper.RgbValuesToColor(0x72, 0x29, 0x52);
                case (int) ColorHelper.OutlookColors.olColorSlateBlue:
                    return ColorHelper.RgbValuesToColor(0x09, 0x0E, 0x45);

                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }
        /// <summary>
        /// Chooses the group for an appointment's category string. Only the first comma-separated
        /// entry counts, and it is compared to DisplayName exactly and case-sensitively. For
        /// example, "Work, Travel" looks for a group named "Work" and falls back to the default
        /// group when none matches. Null or empty input also returns the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("Default group has to be set first before getting correct group.");
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            var firstCategory = categories.Split(',').First().Trim();
            return this.FirstOrDefault(g => g.DisplayName == firstCategory) ?? DefaultGroup;
        }

    }

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// The from/to range is used three ways: in the Restrict filter, to filter each item again,
        /// and to clip activity times. dayStartShift only affects how all-day events are matched.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release the application whether
            // attaching, starting or reading fails.
            object outlookApplication = null;
            try
            {
                try
                {
                    try
                    {
                        // Tries a running Outlook first. A FileNotFoundException whose message
                        // contains that code is logged and the attach is retried once; any other
                        // FileNotFoundException is rethrown.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException e)
                    {
                        if (!e.Message.Contains("80040154"))
                            throw;

                        ApplicationLog.WriteError(e);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    // A COMException from either attach attempt, including the retry, is logged
                    // and a new Outlook instance is created from its ProgID instead.
                    ApplicationLog.WriteError(e);
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The namespace is fetched twice: mapiNamespace is used for GetFolderFromID, while
                // outlookFolders is used for Categories and GetDefaultFolder. Each reference is
                // released separately after all calendars are done.
                var mapiNamespace = InvokeMember(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                var activities = new List<Activity>();
                var groups = new OutlookGroups();

                var outlookFolders = InvokeMember(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                try
                {
                    // Every namespace category becomes a group whose name is used as DisplayName,
                    // SourceId and DisplayKey. A COM failure part way through leaves the groups
                    // already added in place and skips the release of the collection.
                    var outlookCategories = (System.Collections.IEnumerable) InvokeMember(outlookFolders, "Categories", BindingFlags.GetProperty);
                    foreach (var outlookCategory in outlookCategories)
                    {
                        var group = getNewGroup();
                        group.DisplayName = InvokeMember(outlookCategory, "Name", BindingFlags.GetProperty).ToString();
                        group.SourceId = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int) InvokeMember(outlookCategory, "Color", BindingFlags.GetProperty)); // System color, must be mapped from oulookcolor to winforms color
                        group.DisplayKey = group.DisplayName;
                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException) { } // Nothing to do
                catch (TargetInvocationException e) when (e.InnerException is COMException) { }

                // Filter by dates
                var restrictionDateRange = "[Start] <= '" + to.ToString("g") + "' " +
                                           "And [End] >= '" + from.ToString("g") + "'";

                // Each calendar is handled independently, with its own folder, item collections,
                // default group and subject-group dictionary.
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null calendar id selects the default calendar folder; otherwise the folder
                    // is looked up by its entry ID.
                    var outlookCalendarEvents = outlookCalendar.OutlookCalendarId == null
                        ? InvokeMember(outlookFolders, "GetDefaultFolder", BindingFlags.InvokeMethod, ColorHelper.OutlookDefaultFolders.olFolderCalendar)
                        : InvokeMember(mapiNamespace, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    // Sort, IncludeRecurrences and Restrict must run in this order on the same
                    // collection. Outlook only expands recurring appointments into individual
                    // occurrences when the collection is sorted by [Start] and has
                    // IncludeRecurrences set before Restrict is applied.
                    var calendarItems = InvokeMember(outlookCalendarEvents, "Items", BindingFlags.InvokeMethod);
                    InvokeMember(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedCalendarItems = InvokeMember(calendarItems, "Restrict", BindingFlags.InvokeMethod, restrictionDateRange);
                    // GetFirst returns null for an empty result, which skips the while loop
                    // entirely.
                    var currentEvent = InvokeMember(restrictedCalendarItems, "GetFirst", BindingFlags.InvokeMethod);

                    // The calendar's own group is installed as the default before any item is
                    // read, because GetGroup throws without one. DisplayKey and Color are set
                    // after SetDefaultGroup, which still works because the list holds the same
                    // object.
                    var group = getNewGroup.Invoke();
                    group.DisplayName = outlookCalendar.Name;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    groups.SetDefaultGroup(group);
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;

                    // Subject groups are keyed by lowercased subject, so "Standup" and "standup"
                    // share one group within a calendar. Each calendar builds a new dictionary,
                    // and these groups are never added to the groups list.
                    var groupDictionary = new Dictionary<string, Group>();

                    while (currentEvent != null)
                    {
                        var start = (DateTime)InvokeMember(currentEvent, "Start", BindingFlags.GetProperty);
                        var end = (DateTime)InvokeMember(currentEvent, "End", BindingFlags.GetProperty);
                        var allDayEvent = (bool)InvokeMember(currentEvent, "AllDayEvent", BindingFlags.GetProperty);
                        // Timed events are kept only when they overlap the inclusive from/to range
                        // and have a positive duration, so zero-length items are dropped. All-day
                        // events are kept only when their start, converted by
                        // FromUnshiftedDateTime, is not after from.AsStartDate(dayStartShift).
                        if ((!allDayEvent && start <= to && end >= from && start < end) || (allDayEvent && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = InvokeMember(currentEvent, "Subject", BindingFlags.GetProperty).ToString();
                            var body = InvokeMember(currentEvent, "Body", BindingFlags.GetProperty).ToString();
                            var location = InvokeMember(currentEvent, "Location", BindingFlags.GetProperty).ToString();
                            // The item's EntryID becomes the activity's SourceId.
                            var uniqueId = InvokeMember(currentEvent, "EntryID", BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = uniqueId;
                            // For example, subject "Standup" with location "Room 4" gives "Standup
                            // (Room 4)"; an empty location gives just "Standup".
                            activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");
                            var categories = InvokeMember(currentEvent, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                // In this mode the subject, not the Outlook category, names the
                                // group. The first casing seen becomes the DisplayName, and the
                                // color is produced by RandomColorGenerator from that text.
                                var category = subject;
                                if (!groupDictionary.ContainsKey(category.ToLower()))
                                {
                                    var newGroup = getNewGroup.Invoke();
                                    newGroup.DisplayName = category;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(category);
                                    newGroup.SourceId = category;
                                    groupDictionary.Add(category.ToLower(), newGroup);
                                }
                                activity.Group = groupDictionary[category.ToLower()];
                            }
                            else
                                activity.Group = groups.GetGroup(categories);

                            // The result depends on which fields are empty. Both empty gives "";
                            // location only gives "Location: X"; body only gives the body; both
                            // give "Location: X", a newline, then the body.
                            activity.TooltipDescription = ((string.IsNullOrEmpty(body) && string.IsNullOrEmpty(location)) ? "" : !string.IsNullOrEmpty(location) ? !string.IsNullOrEmpty(body) ? "Location: " + location + Environment.NewLine + body : "Location: " + location : body);
                            // The composed text is captured before TooltipDescription is
                            // overwritten, since both derived descriptions must be built from the
                            // same raw text.
                            var description = activity.TooltipDescription;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                            // An all-day event is stretched over the whole requested range and
                            // marked inactive instead of using its own times.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the range. For example, with from
                                // 9:00 and to 17:00, an 8:00–10:00 event becomes 9:00–10:00.
                                activity.StartTime = (start < from) ? from : start;
                                activity.EndTime = (end > to) ? to : end;
                            }

                            activities.Add(activity);
                        }
                        // Each item is released whether or not it was kept. GetNext then continues
                        // the enumeration of the same restricted collection.
                        Marshal.ReleaseComObject(currentEvent);
                        currentEvent = InvokeMember(restrictedCalendarItems, "GetNext", BindingFlags.InvokeMethod);
                    }
                    // The collections derived from this calendar's folder are released before
                    // moving on to the next calendar.
                    Marshal.ReleaseComObject(restrictedCalendarItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(outlookCalendarEvents);
                }

                Marshal.ReleaseComObject(outlookFolders);
                Marshal.ReleaseComObject(mapiNamespace);

                // The array is built before the finally block releases the application, so no
                // activity keeps a reference to a COM object.
                return activities.ToArray();
            }
            finally
            {
                // Make sure outlook is released before we return activities, so Outlook can be restarted if it is closed at that point
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }
        /// <summary>
        /// Unlike GetEvents, this always creates the application through its ProgID rather than
        /// attaching first. The walk starts at level 1 with the namespace's top-level Folders
        /// collection.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;
            try
            {
                outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

                var mapiNamespace = InvokeMember(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                var rootFolder = InvokeMember(mapiNamespace, "Folders", BindingFlags.GetProperty);

                var folders = new List<OutlookCalendarFolder>();
                // An empty parent name makes the top-level folders appear without a leading slash.
                GetAllCalendarFoldersRecursive(folders, "", rootFolder, 1);

                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(rootFolder);

                return folders;
            }
            finally
            {
                // Make sure outlook is released before we return calendar, so Outlook can be restarted if it is closed at that point
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Enumerates one folder collection with GetFirst/GetNext and adds folders whose
        /// DefaultItemType is 1. It descends into such folders at any depth, but into other folders
        /// only while recursionLevel is 2 or less. So the top-level folders and their children are
        /// always searched. Below that, a folder is searched only if it is itself listed.
        /// </summary>
        private static void GetAllCalendarFoldersRecursive(List<OutlookCalendarFolder> folders, string parentName, dynamic parentFolder, int recursionLevel)
        {
            var folder = InvokeMember(parentFolder, "GetFirst", BindingFlags.InvokeMethod);
            while (folder != null)
            {
                try
                {
                    var folderType = (int) InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty);
                    var entryId = InvokeMember(folder, "EntryID", BindingFlags.GetProperty);
                    var folderName = InvokeMember(folder, "Name", BindingFlags.GetProperty);
                    if (folderType == 1)
                    {
                        // Names are slash-joined paths built from parentName, for example
                        // "Mailbox/Calendar/Team".
                        folders.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(parentName) ? folderName.ToString() : parentName + "/" + (folderName == null ? null : folderName.ToString()),
                            Id = entryId.ToString()
                        });
                    }

                    // The child Folders collection is fetched even when it is not recursed into,
                    // and it is released either way.
                    var subFolders = InvokeMember(folder, "Folders", BindingFlags.GetProperty);
                    if (folderType == 1 || recursionLevel <= 2)
                        GetAllCalendarFoldersRecursive(folders, string.IsNullOrEmpty(parentName) ? folderName.ToString() : parentName + "/" + (folderName == null ? null : folderName.ToString()), subFolders, recursionLevel + 1);

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception e)
                {
                    // A failure on one folder is logged and that folder and its subtree are
                    // skipped; the walk continues with the next sibling.
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // Release and advance run in finally so a failing folder still moves the
                    // enumeration forward. An exception from GetNext itself leaves the method.
                    Marshal.ReleaseComObject(folder);
                    folder = InvokeMember(parentFolder, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Calls a member by name on the object's runtime type through reflection and returns the
        /// result as dynamic so callers can cast it. Errors raised inside the COM member arrive
        /// wrapped in TargetInvocationException, which is why GetEvents also catches that type when
        /// its inner exception is a COMException.
        /// </summary>
        private static dynamic InvokeMember(object o, string commandName, BindingFlags flags, params object[] args)
        {
            return o.GetType().InvokeMember(commandName, flags, null, o, args);
        }
    }
}
