/*
 * Outcome values a dialog can report; None is the default.
 */
namespace LanvaTor.Helpers.Enums
{
    public enum DialogResult
    {
        None,
        Ok,
        Cancel,
        Error
    }
}
