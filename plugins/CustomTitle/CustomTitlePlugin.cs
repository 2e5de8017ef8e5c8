/*
 * Sets up the rules file and the jump-list switch when the plugin is built. The constructor first
 * makes sure a local rules file exists, seeding it with the bundled Resource.Text. It then moves a
 * rules file from an older location in the data directory to the local path. Last, it applies the
 * enabled setting now and again on every settings change. Dispose ends the settings subscription
 * and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _settingsSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        // ApplySettings reads only _jumpListRecentFileRetriever, which is assigned just above, so
        // the handler has what it needs once subscribed.
        _settingsSubscription = appSettings.SafeSubscribe(ApplySettings);
        _customTitleRetreiver = customTitleRetreiver;
        EnsureRulesFileExists(_customTitleRetreiver.GetLocalRulesFilePath());
        var snapshot = appSettings.GetSnapshot();
        // Runs after EnsureRulesFileExists, so the target normally exists. An old file therefore
        // replaces it only while it still holds the bundled default text.
        MigrateRulesFile(Path.Combine(snapshot.DataDir(), PluginConstants.OldRulesFileName),
            _customTitleRetreiver.GetLocalRulesFilePath());
        ApplySettings(snapshot);
    }

    private void ApplySettings(IGlobalAppSettingsSnapshot snapshot)
    {
        var isEnabled = snapshot.Get<bool?>(CustomTitleSettingKeys.IsEnabled);
        // A missing setting gives null, which becomes false, so the jump list stays disabled.
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? default);
    }

    private void MigrateRulesFile(string sourcePath, string targetPath)
    {
        try
        {
            if (!File.Exists(sourcePath))
                return;

            // An old file equal to the default text has no edits to keep, so it is deleted rather
            // than moved.
            if (File.ReadAllText(sourcePath) == Resource.Text)
            {
                File.Delete(sourcePath);
                return;
            }

            if (!File.Exists(targetPath))
            {
                EnsureDirForFile(targetPath);
                File.Move(sourcePath, targetPath);
                return;
            }

            // If the target differs from the default, both files are left as they are.
            if (File.ReadAllText(targetPath) == Resource.Text)
            {
                File.Delete(targetPath);
                File.Move(sourcePath, targetPath);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so file problems do not stop the plugin from
            // being built.
            ApplicationLog.WriteError(ex);
        }
    }

    private void EnsureRulesFileExists(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                EnsureDirForFile(filePath);
                File.WriteAllText(filePath, Resource.Text);
                ApplicationLog.WriteInfo("Did create file to disable JumpList in CustomTitle: {0}", filePath);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void EnsureDirForFile(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        // CreateDirectory also creates any missing parent directories.
        if (directory != null && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
    }

    public void Dispose()
    {
        _settingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
