using System.Windows.Input;
using TalreVan.Common;

namespace TalreVan.TortaZa;

/// <summary>
/// Wraps a command and syncs the RDS per-user upgrade flag before launching Talmero.
/// Sets <see cref="IsInstalling"/> for UI progress binding.
/// </summary>
public class RdsInstallationAwareCommand : ICommand
{
    /// <summary>
    /// Indicates whether the command is currently executing (for UI binding).
    /// </summary>
    internal static volatile bool IsInstalling;
    internal static Action? HandleRdsInstallationOrUpgradeOverride;
    private readonly ICommand innerCommand;
    private readonly Func<Task> syncRdsPerUserUpgradeFlag;

    public RdsInstallationAwareCommand(ICommand innerCommand, Func<Task> syncRdsPerUserUpgradeFlag)
    {
        this.innerCommand = innerCommand;
        this.syncRdsPerUserUpgradeFlag = syncRdsPerUserUpgradeFlag;
    }

    internal void InvokeSyncRdsPerUserUpgradeFlag() => syncRdsPerUserUpgradeFlag().GetAwaiter().GetResult();

    public void Execute(object? parameter)
    {
        try
        {
            IsInstalling = true;
            syncRdsPerUserUpgradeFlag().GetAwaiter().GetResult();
            if (RemoteDesktopServicesInstallerHelper.IsEnabled)
            {
                // Handle installer download/upgrade so the next launch
                // can install RDS silently. Failures prevent RDS MSI upgrade, not the launch.
                TryHandleRdsInstallationOrUpgrade();
            }

            innerCommand.Execute(parameter);
        }
        finally
        {
            IsInstalling = false;
        }
    }

    public bool CanExecute(object? parameter)
    {
        return !IsInstalling && innerCommand.CanExecute(parameter);
    }

    public event EventHandler? CanExecuteChanged
    {
        add => innerCommand.CanExecuteChanged += value;
        remove => innerCommand.CanExecuteChanged -= value;
    }
    
    private static void TryHandleRdsInstallationOrUpgrade()
    {
        try
        {
            HandleRdsInstallationOrUpgrade();
        }
        catch (Exception ex)
        {
            ConnectionInfo.Instance.Log(
                "Remote Desktop Services installation/upgrade skipped before launch: " +
                ex.GetUserFriendlyErrorMessage());
        }
    }

    private static void HandleRdsInstallationOrUpgrade()
    {
        if (HandleRdsInstallationOrUpgradeOverride is not null)
        {
            HandleRdsInstallationOrUpgradeOverride();
            return;
        }

        RemoteDesktopServicesInstallerHelper.Instance.HandleInstallationOrUpgrade();
    }
}
