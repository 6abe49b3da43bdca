namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// The dialogs the main window opens for its view model.
    /// </summary>
    public interface IDialogProvider
    {
        void ShowFindWindow();

        void ShowChangePasswordDialog(ChangePasswordViewModel viewModel);
    }
}
