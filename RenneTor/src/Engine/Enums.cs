/*
 * Editor-facing enums for mouse buttons, message box buttons and dialog results.
 */
namespace RenneTor
{
    public enum EMouseButtons
    {
        Left,
        Middle,
        Right,
    }

    public enum EMessageBoxButtons
    {
        YesNo,
    }

    public enum EDialogResult
    {
        Yes,
        No,
    }
}
