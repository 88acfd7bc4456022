/*
 * Wraps MessageBox.Show so that both the text and the caption, including the default "RenteVel"
 * caption, pass through UiText.T before display. The owner overload also forwards the default
 * button.
 */
namespace RenteVel;

internal static class LocalizedMessageBox
{
    public static DialogResult Show(
        string text,
        string caption = "RenteVel",
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None) =>
        MessageBox.Show(UiText.T(text), UiText.T(caption), buttons, icon);

    public static DialogResult Show(
        IWin32Window owner,
        string text,
        string caption = "RenteVel",
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        MessageBox.Show(
            owner,
            UiText.T(text),
            UiText.T(caption),
            buttons,
            icon,
            defaultButton);
}
