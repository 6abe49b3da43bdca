using TalreVan.Common;

namespace TalreVan.TortaZa;

/// <summary>
/// Command that creates or updates a start menu shortcut for an application.
/// </summary>
public class CreateStartMenuShortcutCommand(
    TorlaToApplication application,
    string startMenuGroup) : CreateShortcutCommand(application, startMenuGroup)
{
    public override string RootPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LanleTix Global", StartMenuGroup);
}
