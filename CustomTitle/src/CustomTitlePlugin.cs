/*
 * Sets up the custom title plugin. It keeps the jump-list recent-file retriever's enabled flag in
 * step with a global setting, and it prepares the local custom title rules file. The constructor
 * first applies the current settings snapshot and then subscribes for later changes. It then moves
 * any rules file left in the data directory to the title retriever's local rules path, and writes
 * an empty rules template there if no file exists yet. Dispose ends the settings subscription and
 * disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Plugins.CustomTitle.Properties;
using System;
using System.IO;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _settingsObserver;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        var settingsSnapshot = appSettings.GetSnapshot();

        _customTitleRetreiver = customTitleRetreiver;
        // Applying the snapshot before subscribing means the retriever starts with the current
        // value instead of waiting for the first change.
        OnSettingsChanged(settingsSnapshot);
        _settingsObserver = appSettings.SafeSubscribe(OnSettingsChanged);
        var userPath = Path.Combine(settingsSnapshot.DataDir(), "CustomTitle_Rules.xml");
        var xmlDefinition = _customTitleRetreiver.GetLocalRulesFilePath();

        MigrateOldFile(userPath, xmlDefinition);
        ManageCustomization(xmlDefinition);
    }

    // Called when the plugin settings are changed.
    private void OnSettingsChanged(IGlobalAppSettingsSnapshot settings)
    {
        // A missing setting reads as null, which GetValueOrDefault turns into false, so the
        // retriever stays disabled.
        var isEnabled = settings.Get<bool?>("EnableJumpListRecentFilesParticipantApp");
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
    }

    private static void MigrateOldFile(string oldFilePath, string newFilePath)
    {
        try
        {
            if (!File.Exists(oldFilePath))
                return;
            // An old file that matches the empty template holds no user rules, so it is deleted
            // rather than moved.
            if (File.ReadAllText(oldFilePath) == Resources.custom_title_rules_empty)
            {
                File.Delete(oldFilePath);
                return;
            }

            if (!File.Exists(newFilePath))
            {
                EnsureDirectory(newFilePath);
                File.Move(oldFilePath, newFilePath);
                return;
            }

            // An existing new file is replaced only if it still matches the empty template. A new
            // file with other content is left alone, and so is the old file.
            if (File.ReadAllText(newFilePath) == Resources.custom_title_rules_empty)
            {
                File.Delete(newFilePath);
                File.Move(oldFilePath, newFilePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private void ManageCustomization(string fileName)
    {
        try
        {
            // An existing file is kept as it is, so migrated or edited rules are never overwritten
            // by the template.
            if (File.Exists(fileName))
                return;

            EnsureDirectory(fileName);
            File.WriteAllText(fileName, Resources.custom_title_rules_empty);

            ApplicationLog.WriteInfo("Migration of {$file} was successful", fileName);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void EnsureDirectory(string fileName)
    {
        var dir = Path.GetDirectoryName(fileName);
        if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        _settingsObserver.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
