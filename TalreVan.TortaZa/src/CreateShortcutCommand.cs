/*
 * Creates and maintains .lnk shortcuts for one application in a folder that each subclass supplies
 * through RootPath. Execute writes a single shortcut; it reuses the standard file name only when
 * the file already there has exactly the same arguments, and otherwise picks a numbered name.
 * Update scans every .lnk in the folder whose arguments contain the application's run arguments,
 * refreshes its target and icon, and collects renames, which it performs after the scan. Icons are
 * fetched through FileCache into a per-user cache folder.
 */
using TalreVan.Common;
using System.Windows.Input;

namespace TalreVan.TortaZa;

/// <summary>
/// Command that creates or updates a shortcut for an application.
/// </summary>
public abstract class CreateShortcutCommand : ICommand
{
        private readonly TorlaToApplication application;
        internal readonly string StartMenuGroup;

        /// <summary>
        /// Each access builds a new FileCache with its default ApplicationData location.
        /// </summary>
        private static FileCache FileCache => new FileCache();

        protected CreateShortcutCommand(TorlaToApplication application, string startMenuGroup)
        {
            this.application = application;
            StartMenuGroup = startMenuGroup;
        }

        /// <summary>
        /// Handlers are ignored; CanExecute always returns true, so there is nothing to announce.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { /* not supported */ }
            remove { /* not supported */ }
        }

        public abstract string RootPath { get; }

        /// <summary>
        /// Forced-RDP shortcuts are named by display name, others by application id.
        /// </summary>
        private string ShortcutName => application.ForceRdp ? application.ApplicationName : application.ApplicationId;

        private string ShortcutPath =>
            Path.Combine(RootPath, $"{StartMenuGroup} - {ShortcutName}.lnk");

        private string ShortcutDescription => $"{StartMenuGroup} - {ShortcutName}";

        /// <summary>
        /// For TargetType T, ApplicationType A and id abc this gives: run T A "abc";
        /// ShortcutArguments adds " forcerdp" when RDP is forced.
        /// </summary>
        private string BaseArguments => $"run {application.TargetType} {application.ApplicationType} \"{application.ApplicationId}\"";

        private string ShortcutArguments => $"{BaseArguments}{(application.ForceRdp ? " forcerdp" : string.Empty)}";

        /// <summary>
        /// A containment test, so both the plain and the forcerdp shortcut of the same application
        /// match.
        /// </summary>
        private bool MatchesByBaseArguments(string existingArguments)
        {
            return existingArguments.Contains(BaseArguments, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries " (1)" through " (99)" and returns the first path that is free or equals ownPath,
        /// so a shortcut already sitting at a numbered name can keep it; throws IOException when
        /// all 99 are taken.
        /// </summary>
        private string GetSuffixedShortcutPath(string name, string? ownPath = null)
        {
            var baseName = $"{StartMenuGroup} - {name}";
            for (var count = 1; count < 100; count++)
            {
                var candidate = Path.Combine(RootPath, baseName + $" ({count}).lnk");
                if (!File.Exists(candidate) || string.Equals(candidate, ownPath, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            throw new IOException($"Unable to generate a unique shortcut path for '{baseName}' in '{RootPath}' after 99 attempts.");
        }

        public void Execute(object? parameter)
        {
            Directory.CreateDirectory(RootPath);

            var shortcutPath = ShortcutPath;
            if (File.Exists(ShortcutPath))
            {
                using var existing = new ShellShortcut(ShortcutPath);

                // Only replace a shortcut managed by this client (target and arguments format).
                // Otherwise use an alternative name so we don't overwrite shortcuts or incorrectly identify other application shortcuts
                if (existing.Arguments != ShortcutArguments)
                {
                    // An exact comparison, so an existing file differing only in forcerdp or in
                    // case is left alone and the new shortcut gets a name like "Group - Name
                    // (1).lnk".
                    shortcutPath = GetSuffixedShortcutPath(ShortcutName);
                }
            }

            using var shortcut = new ShellShortcut(shortcutPath);

            // The icon is downloaded again on every Execute; if the download fails, an icon
            // already in the cache is used instead.
            var iconPath = FileCache.SaveLocalFile(application.ShortcutIconUrl, StartMenuGroup, "ICO", ".ico");

            shortcut.Path = application.ShortcutTargetPath;
            shortcut.Description = ShortcutDescription;
            shortcut.Arguments = ShortcutArguments;
            shortcut.IconPath = iconPath;
            shortcut.Save();
        }

        public void Update()
        {
            // A missing folder means no shortcuts exist, so nothing is created here.
            if (Directory.Exists(RootPath))
            {
                var shortcutsNeedingNameUpdate = new List<(string OldPath, string NewPath, string NewBaseName)>();

                foreach (var shortcut in Directory.GetFiles(RootPath, "*.lnk"))
                {
                    using var existingShortcut = new ShellShortcut(shortcut);

                    // only worry about things that run CWA Client
                    if (MatchesByBaseArguments(existingShortcut.Arguments))
                    {
                        static string GetFileName(TorlaToApplication application, string url) => FileCache.UrlToFileName(url, ".ico");

                        var requiresUpdate = false;

                        // Comparison ignores case, so paths differing only in letter case are not
                        // rewritten.
                        if (!string.Equals(existingShortcut.Path, application.ShortcutTargetPath, StringComparison.OrdinalIgnoreCase))
                        {
                            existingShortcut.Path = application.ShortcutTargetPath;
                            requiresUpdate = true;
                        }

                        // because the icon path is copied to a local cache directory on save, we need to check for the file name to see if this is an up-to-date icon
                        if (!GetFileName(application, application.ShortcutIconUrl).EndsWith(Path.GetFileName(existingShortcut.IconPath), StringComparison.OrdinalIgnoreCase))
                        {
                            // The stored file name is compared against the cache name derived from
                            // the URL, so a changed icon URL triggers a fresh download.
                            var iconPath = FileCache.SaveLocalFile(application.ShortcutIconUrl, StartMenuGroup, "ICO", ".ico");
                            existingShortcut.IconPath = iconPath;
                            requiresUpdate = true;
                        }

                        if (requiresUpdate)
                            existingShortcut.Save();

                        // The name follows the existing shortcut's own arguments, so plain and
                        // forced-RDP shortcuts of one application get different file names.
                        var baseName = existingShortcut.Arguments.Contains("forcerdp", StringComparison.OrdinalIgnoreCase)
                            ? application.ApplicationName
                            : application.ApplicationId;
                        var desiredShortcutPath = Path.Combine(RootPath, $"{StartMenuGroup} - {baseName}.lnk");

                        // The description is saved before the move; renames wait until the
                        // enumeration ends.
                        if (!string.Equals(shortcut, desiredShortcutPath, StringComparison.OrdinalIgnoreCase))
                        {
                            existingShortcut.Description = $"{StartMenuGroup} - {baseName}";
                            existingShortcut.Save();
                            shortcutsNeedingNameUpdate.Add((shortcut, desiredShortcutPath, baseName));
                        }
                    }
                }

                // Move shortcuts after enumeration to avoid modifying the file system while enumerating
                foreach (var (oldShortcut, newShortcut, baseName) in shortcutsNeedingNameUpdate)
                {
                    // The simple case: the desired name is free.
                    if (!File.Exists(newShortcut))
                    {
                        File.Move(oldShortcut, newShortcut);
                        continue;
                    }

                    // Check if the existing shortcut at the desired path is managed by this client.
                    // Only overwrite if it is; otherwise append a suffix to avoid overwriting other shortcuts.
                    using var existingAtDesiredPath = new ShellShortcut(newShortcut);
                    // The desired path holds another shortcut for this application, so it is
                    // overwritten by this one.
                    if (MatchesByBaseArguments(existingAtDesiredPath.Arguments))
                    {
                        File.Move(oldShortcut, newShortcut, overwrite: true);
                        continue;
                    }

                    // ownPath lets a shortcut already at a numbered name stay put; the file is
                    // moved only when a different free name is found.
                    var suffixedPath = GetSuffixedShortcutPath(baseName, oldShortcut);
                    if (!string.Equals(suffixedPath, oldShortcut, StringComparison.OrdinalIgnoreCase))
                        File.Move(oldShortcut, suffixedPath);
                }
            }
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }
    }
