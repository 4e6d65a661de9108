/*
 * Holds a dialog's outcome as a single immutable Started flag.
 */
namespace evvoVel.Views.Dialog
{
    public sealed record CalnerelNotRunningDialogResult(bool Started);
}
