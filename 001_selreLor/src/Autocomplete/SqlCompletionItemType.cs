/*
 * Kinds of entries that a SQL completion list can label an item with.
 */
namespace selreLor.Autocomplete
{
    internal enum SqlCompletionItemType
    {
        Schema,
        Table,
        View,
        Column,
        Procedure,
        Function,
        JoinCondition,
        Alias
    }
}
