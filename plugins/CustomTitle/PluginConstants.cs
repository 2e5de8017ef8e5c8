namespace Plugins.CustomTitle;

public static class PluginConstants
{
    /// <summary>
    /// The rules file that older versions kept in the data folder; it is moved to the local rules
    /// file at start.
    /// </summary>
    public const string OldRulesFileName = "Plugin_CustomTitle_Rules.txt";
}

public static class CustomTitleSettingKeys
{
    /// <summary>
    /// Whether the document name is looked up among the recent files of the jump lists.
    /// </summary>
    public const string IsEnabled = "Plugins.CustomTitle.IsEnabled";
}
