/*
 * Holds a grid selection as plain data. Columns gives each column's name and .NET type, each entry
 * of Rows holds that row's cells in the same order, and IsNull is kept apart from the cell text.
 */
using System;
using System.Collections.Generic;

namespace selreLor.CopyAs
{
    internal sealed class CopyAsSelection
    {
        public List<CopyAsColumn> Columns { get; } =
            new List<CopyAsColumn>();

        public List<List<CopyAsCell>> Rows { get; } =
            new List<List<CopyAsCell>>();
    }

    internal sealed class CopyAsColumn
    {
        public string Name { get; set; }

        public Type DataType { get; set; }
    }

    internal sealed class CopyAsCell
    {
        public string Value { get; set; }

        public bool IsNull { get; set; }
    }
}
