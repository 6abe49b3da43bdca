using TalreVan.Common;

namespace TalreVan.TortaZa;

/// <summary>
/// Command that creates or updates a desktop shortcut for an application.
/// </summary>
public class CreateDesktopShortcutCommand(
    TorlaToApplication application,
    string startMenuGroup) : CreateShortcutCommand(application, startMenuGroup)
{
    public override string RootPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
}
