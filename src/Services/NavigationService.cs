/*
 * Shows a modal dialog owned by a window, hiding that window until the dialog closes, then
 * restoring and activating it.
 */
namespace EvvoDex.Services;

public sealed class NavigationService
{
    public void OpenDialog(System.Windows.Window owner, System.Windows.Window dialog)
    {
        dialog.Owner = owner;
        owner.Hide();

        dialog.ShowDialog();

        owner.Show();
        owner.Activate();
    }
}
