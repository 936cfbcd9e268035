using System;

namespace selreLor.Autocomplete
{
    /// <summary>
    /// One completion suggestion; ItemType decides which of SchemaName, ObjectName and ColumnName
    /// carry meaning, so the Is* flags below are mutually exclusive.
    /// </summary>
    internal sealed class SqlCompletionItem
    {
        public String SchemaName { get; set; }

        public String ObjectName { get; set; }

        public String ColumnName { get; set; }

        public SqlCompletionItemType ItemType { get; set; }

        public Boolean IsSchema => ItemType == SqlCompletionItemType.Schema;

        public Boolean IsTable => ItemType == SqlCompletionItemType.Table;

        public Boolean IsView => ItemType == SqlCompletionItemType.View;

        public Boolean IsColumn => ItemType == SqlCompletionItemType.Column;

        public Boolean IsProcedure => ItemType == SqlCompletionItemType.Procedure;

        public Boolean IsFunction => ItemType == SqlCompletionItemType.Function;

        public Boolean IsJoinCondition => ItemType == SqlCompletionItemType.JoinCondition;

        public Boolean IsAlias => ItemType == SqlCompletionItemType.Alias;

        /// <summary>
        /// Text inserted on completion; schema, column, join-condition and alias items return a
        /// single field without qualification.
        /// </summary>
        public String FullName
        {
            get
            {
                if (IsSchema)
                {
                    return SchemaName;
                }

                if (IsColumn)
                {
                    return ColumnName;
                }

                if (IsJoinCondition)
                {
                    return ColumnName; // ColumnName holds the full condition for join conditions
                }

                if (IsAlias)
                {
                    return ObjectName; // ObjectName holds the alias name
                }

                // Tables, views, procedures and functions fall through here, giving "dbo.Orders"
                // for schema "dbo" and object "Orders"; a null part renders as empty text, leaving
                // a bare dot.
                return $"{SchemaName}.{ObjectName}";
            }
        }

        public String DetailText { get; set; }

        public bool IsIdentity { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsForeignKey { get; set; }

        /// <summary>
        /// Usage count for the item, available as an ordering hint.
        /// </summary>
        public int UsageCount { get; set; }

        /// <summary>
        /// Shown text, kept apart from FullName so the list can differ from what gets inserted.
        /// </summary>
        public String DisplayText { get; set; }

        /// <summary>
        /// Indicates this column item represents an unqualified reference
        /// rather than a fully qualified one (alias.column or schema.table.column).
        /// </summary>
        public bool IsUnqualifiedColumn { get; set; }

        /// <summary>
        /// Indicates this column belongs to the UPDATE alias and should appear before other columns.
        /// </summary>
        public bool IsUpdateAliasColumn { get; set; }

        /// <summary>
        /// Indicates this column belongs to the INSERT table and should skip already-inserted columns.
        /// </summary>
        public bool IsInsertColumn { get; set; }

        /// <summary>
        /// Indicates this column is the last remaining column in the INSERT.
        /// Completing it should also insert the closing paren and VALUES (.
        /// </summary>
        public bool IsLastInsertColumn { get; set; }
    }

}
