/*
 * Abstracts modal message boxes behind an interface. Show defaults to OK/Cancel buttons with a
 * warning icon. ShowWithDetails also takes a separate details text.
 */
using System.Windows;

namespace TalreVan.WinzorClientStartup
{
    public interface IMessageBox
    {
        MessageBoxResult Show(
            string text,
            string caption = "",
            MessageBoxButton button = MessageBoxButton.OKCancel,
            MessageBoxImage icon = MessageBoxImage.Warning
        );

        MessageBoxResult ShowWithDetails(
            string message,
            string details,
            string caption = "CargoWise Client");
    }
}
