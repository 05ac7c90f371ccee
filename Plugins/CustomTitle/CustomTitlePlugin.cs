/*
 * Sets up the custom title plugin at startup. It moves any rules file from the data directory to
 * the local rules path given by the title retriever, then writes the Resource.Text template there
 * if no file exists. It also keeps the jump list retriever's enabled flag in step with a boolean
 * app setting. Settings are read once from a snapshot and then on every change through a
 * subscription, which Dispose ends along with the title retriever.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    readonly CustomTitleRetreiver _customTitleRetreiver;
    readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    readonly IDisposable _settingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver
    )
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        var settingsSnapshot = appSettings.GetSnapshot();

        // Migrate old local rules file to the current local rules file path
        var oldRulesFilePath = Path.Combine(settingsSnapshot.DataDir(), "ShortcutRuleFile.xml");
        var localRulesFilePath = _customTitleRetreiver.GetLocalRulesFilePath();
        MigrateRulesFile(oldRulesFilePath, localRulesFilePath);

        // keep track of changes in application settings and update enabled flags
        _settingsSubscription = appSettings.SafeSubscribe(ApplySettings);
        // set initial settings
        ApplySettings(settingsSnapshot);
        // Create local rules file if it does not exist yet
        CreateLocalRulesFileIfMissing(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    void ApplySettings(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing or null setting leaves the jump list retriever disabled.
        bool? isEnabledSetting = appSettings.Get<bool?>("51c9200c-bacd-4044-ace1-5c890747136a");
        var isEnabled = false;
        if (isEnabledSetting != null)
        {
            isEnabled = isEnabledSetting.Value;
        }
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }

    void MigrateRulesFile(string oldFilePath, string newFilePath)
    {
        try
        {
            if (!File.Exists(oldFilePath))
            {
                return;
            }

            var oldContent = File.ReadAllText(oldFilePath);
            var emptyContent = Resource.Text;
            // An old file identical to the template holds no custom rules, so it is deleted
            // instead of moved.
            if (oldContent == emptyContent)
            {
                File.Delete(oldFilePath);
                return;
            }

            if (!File.Exists(newFilePath))
            {
                EnsureDirectoryExists(newFilePath);
                File.Move(oldFilePath, newFilePath);
                return;
            }

            // When both files exist, a customized new file wins and the old file is left in place;
            // only a new file still equal to the template is replaced by the old one.
            var newContent = File.ReadAllText(newFilePath);
            if (newContent != emptyContent)
            {
                return;
            }
            File.Delete(newFilePath);
            File.Move(oldFilePath, newFilePath);
        }
        catch (Exception exception)
        {
            // Any I/O failure is logged and swallowed, so a failed migration never stops the
            // plugin from being constructed.
            ApplicationLog.WriteError(exception);
        }
    }

    void CreateLocalRulesFileIfMissing(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                var content = Resource.Text;
                EnsureDirectoryExists(filePath);
                File.WriteAllText(filePath, content);
                ApplicationLog.WriteInfo("Local shortcut rules file was created at {0}.", filePath);
            }
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    static void EnsureDirectoryExists(string filePath)
    {
        // GetDirectoryName returns null for a root path, in which case nothing is created;
        // CreateDirectory also makes any missing parent folders.
        string directory = Path.GetDirectoryName(filePath);
        if (directory != null)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }

    public void Dispose()
    {
        _settingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
