/*
 * Contract for steering an open completion list: move, commit or cancel.
 */
namespace selreLor.Autocomplete
{
    internal interface ISqlCompletionHandler
    {
        bool IsOpen { get; }

        bool MoveUp();

        bool MoveDown();

        bool Commit();

        bool Cancel();
    }
}
