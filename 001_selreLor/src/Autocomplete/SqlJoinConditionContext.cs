/*
 * Names the tables an ON clause may relate: the newly joined right table, its chosen partner and
 * every earlier reference.
 */
using System.Collections.Generic;

namespace selreLor.Autocomplete
{
    internal sealed class SqlJoinConditionContext
    {
        public SqlTableReference LeftTable { get; set; }

        public List<SqlTableReference> LeftTables { get; set; } = new List<SqlTableReference>();

        public SqlTableReference RightTable { get; set; }
    }
}
