/*
 * Turns column, key, foreign-key and index metadata into SQL Server DDL text. BuildTableDefinition
 * writes a CREATE TABLE whose body joins column, key and matching foreign-key lines. It then
 * appends one CREATE INDEX statement per index. The private builders each return one fragment, and
 * all of them use QuoteName for bracket quoting. BuildColumnDetails and GetColumnDataType reuse
 * the same type formatting for a single column's summary. No state is kept between calls, so the
 * methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace selreLor.Autocomplete
{
    internal static class SqlDefinitionBuilder
    {
        /// <summary>
        /// None of the four lists is checked for null. Each body line gets four spaces of indent,
        /// and the lines are joined with a comma plus a newline, so the last line has no trailing
        /// comma. With no columns, keys or matching foreign keys, the body is a single empty line.
        /// Columns are sorted by ColumnId, while keys and indexes keep the order they were given
        /// in.
        /// </summary>
        public static string BuildTableDefinition(
            string schemaName,
            string objectName,
            List<SqlColumnMetadata> columns,
            List<SqlKeyMetadata> keys,
            List<SqlForeignKeyMetadata> foreignKeys,
            List<SqlIndexMetadata> indexes)
        {
            StringBuilder definition = new StringBuilder();

            definition.AppendLine(
                "CREATE TABLE " +
                QuoteName(schemaName) + "." + QuoteName(objectName));

            definition.AppendLine("(");

            List<string> definitionLines = new List<string>();

            foreach (SqlColumnMetadata column in
                columns.OrderBy(x => x.ColumnId))
            {
                definitionLines.Add(
                    "    " + BuildColumnDefinition(column));
            }

            foreach (SqlKeyMetadata key in keys)
            {
                definitionLines.Add(
                    "    " + BuildKeyDefinition(key));
            }

            // The list also holds other tables' keys that reference this one; only the table's
            // own keys belong in its CREATE TABLE.
            foreach (SqlForeignKeyMetadata foreignKey in foreignKeys.Where(x =>
                string.Equals(x.SchemaName, schemaName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.ObjectName, objectName, StringComparison.OrdinalIgnoreCase)))
            {
                definitionLines.Add(
                    "    " + BuildForeignKeyDefinition(foreignKey));
            }

            definition.AppendLine(
                string.Join("," + Environment.NewLine, definitionLines));

            definition.AppendLine(");");

            // Indexes come after the closing ');' because CREATE INDEX is a separate statement.
            // The index list is not filtered by schema or object name here.
            AppendIndexes(
                definition,
                schemaName,
                objectName,
                indexes);

            return definition.ToString();
        }

        /// <summary>
        /// A computed column returns right after its expression and optional PERSISTED, so it never
        /// gets a type, IDENTITY, nullability or default. Otherwise the order is type,
        /// IDENTITY(seed,increment), NULL or NOT NULL, then an optional DEFAULT. For example, a
        /// non-nullable int seeded 1 with step 1 gives [Id] INT IDENTITY(1,1) NOT NULL.
        /// </summary>
        private static string BuildColumnDefinition(
            SqlColumnMetadata column)
        {
            StringBuilder result = new StringBuilder();

            result.Append(QuoteName(column.ColumnName));

            if (column.IsComputed)
            {
                result.Append(" AS ");
                // The expression text is appended as it is, without quoting.
                result.Append(column.ComputedDefinition);

                if (column.IsPersisted)
                {
                    result.Append(" PERSISTED");
                }

                return result.ToString();
            }

            result.Append(" ");
            result.Append(GetFormattedDataType(column));

            if (column.IsIdentity)
            {
                result.Append(
                    " IDENTITY(" +
                    FormatNumber(column.IdentitySeed) +
                    "," +
                    FormatNumber(column.IdentityIncrement) +
                    ")");
            }

            result.Append(column.IsNullable ? " NULL" : " NOT NULL");

            if (!string.IsNullOrWhiteSpace(column.DefaultDefinition))
            {
                // The CONSTRAINT name is written only when one exists; a default without a name is
                // still emitted as a bare DEFAULT.
                if (!string.IsNullOrWhiteSpace(
                    column.DefaultConstraintName))
                {
                    result.Append(
                        " CONSTRAINT " +
                        QuoteName(column.DefaultConstraintName));
                }

                result.Append(
                    " DEFAULT " +
                    column.DefaultDefinition);
            }

            return result.ToString();
        }

        /// <summary>
        /// Writes a named PRIMARY KEY or UNIQUE constraint with its clustering and its bracketed
        /// columns in list order, for example CONSTRAINT [PK_T] PRIMARY KEY CLUSTERED ([Id]). No
        /// sort direction is written for key columns.
        /// </summary>
        private static string BuildKeyDefinition(SqlKeyMetadata key)
        {
            StringBuilder result = new StringBuilder();

            result.Append(
                "CONSTRAINT " + QuoteName(key.ConstraintName) + " ");

            result.Append(
                key.IsPrimaryKey
                    ? "PRIMARY KEY "
                    : "UNIQUE ");

            result.Append(
                key.IsClustered
                    ? "CLUSTERED"
                    : "NONCLUSTERED");

            result.Append(" (");

            result.Append(
                string.Join(
                    ", ",
                    key.Columns.Select(QuoteName)));

            result.Append(")");

            return result.ToString();
        }

        /// <summary>
        /// Columns and ReferencedColumns are written in list order, so they pair up position by
        /// position. The referenced table is always schema-qualified.
        /// </summary>
        private static string BuildForeignKeyDefinition(
            SqlForeignKeyMetadata foreignKey)
        {
            StringBuilder result = new StringBuilder();

            result.Append(
                "CONSTRAINT " +
                QuoteName(foreignKey.ForeignKeyName) +
                " FOREIGN KEY (");

            result.Append(
                string.Join(
                    ", ",
                    foreignKey.Columns.Select(QuoteName)));

            result.Append(") REFERENCES ");

            result.Append(QuoteName(foreignKey.ReferencedSchemaName));
            result.Append(".");
            result.Append(QuoteName(foreignKey.ReferencedObjectName));

            result.Append(" (");

            result.Append(
                string.Join(
                    ", ",
                    foreignKey.ReferencedColumns.Select(QuoteName)));

            result.Append(")");

            return result.ToString();
        }

        /// <summary>
        /// Each index is preceded by a blank line and ends with ';' plus a newline. Key columns
        /// leave out INCLUDE columns, are sorted by KeyOrdinal and carry an explicit ASC or DESC.
        /// Included columns are sorted by IndexColumnId.
        /// </summary>
        private static void AppendIndexes(
            StringBuilder definition,
            string schemaName,
            string objectName,
            List<SqlIndexMetadata> indexes)
        {
            foreach (SqlIndexMetadata index in indexes)
            {
                definition.AppendLine();

                definition.Append("CREATE ");

                if (index.IsUnique)
                {
                    definition.Append("UNIQUE ");
                }

                definition.Append(
                    index.IsClustered
                        ? "CLUSTERED "
                        : "NONCLUSTERED ");

                definition.Append(
                    "INDEX " + QuoteName(index.IndexName));

                definition.AppendLine();

                definition.Append(
                    "ON " +
                    QuoteName(schemaName) +
                    "." +
                    QuoteName(objectName));

                definition.AppendLine();
                definition.AppendLine("(");

                IEnumerable<string> indexColumns =
                    index.Columns
                        .Where(x => !x.IsIncluded)
                        .OrderBy(x => x.KeyOrdinal)
                        .Select(x =>
                            "    " +
                            QuoteName(x.ColumnName) +
                            (x.IsDescending ? " DESC" : " ASC"));

                definition.AppendLine(
                    string.Join("," + Environment.NewLine, indexColumns));

                definition.Append(")");

                List<string> includedColumns =
                    index.Columns
                        .Where(x => x.IsIncluded)
                        .OrderBy(x => x.IndexColumnId)
                        .Select(x =>
                            "    " +
                            QuoteName(x.ColumnName))
                        .ToList();

                // The INCLUDE block is written only when at least one included column exists.
                if (includedColumns.Count > 0)
                {
                    definition.AppendLine();
                    definition.AppendLine("INCLUDE");
                    definition.AppendLine("(");

                    definition.AppendLine(
                        string.Join(
                            "," + Environment.NewLine,
                            includedColumns));

                    definition.Append(")");
                }

                // The WHERE clause needs both the filtered flag and non-blank filter text, and
                // that text is appended unquoted.
                if (index.IsFiltered &&
                    !string.IsNullOrWhiteSpace(index.FilterDefinition))
                {
                    definition.AppendLine();
                    definition.Append("WHERE " + index.FilterDefinition);
                }

                definition.AppendLine(";");
            }
        }

        /// <summary>
        /// Uppercases DataType, with null becoming empty, and adds the size suffix its type family
        /// needs. MaxLength -1 means MAX for the length types. For NCHAR and NVARCHAR the length is
        /// halved, treating MaxLength as bytes of two-byte characters, so 100 gives NVARCHAR(50).
        /// DECIMAL and NUMERIC take precision and scale, as in DECIMAL(18,2); TIME, DATETIME2 and
        /// DATETIMEOFFSET take only the scale. Any other type is returned bare.
        /// </summary>
        private static string GetFormattedDataType(
            SqlColumnMetadata column)
        {
            string dataType =
                (column.DataType ?? string.Empty).ToUpperInvariant();

            switch (dataType)
            {
                case "VARCHAR":
                case "CHAR":
                case "VARBINARY":
                case "BINARY":
                    return dataType +
                        (column.MaxLength == -1
                            ? "(MAX)"
                            : "(" + column.MaxLength + ")");

                case "NVARCHAR":
                case "NCHAR":
                    return dataType +
                        (column.MaxLength == -1
                            ? "(MAX)"
                            : "(" + (column.MaxLength / 2) + ")");

                case "DECIMAL":
                case "NUMERIC":
                    return dataType +
                        "(" + column.Precision + "," + column.Scale + ")";

                case "TIME":
                case "DATETIME2":
                case "DATETIMEOFFSET":
                    return dataType + "(" + column.Scale + ")";

                default:
                    return dataType;
            }
        }

        /// <summary>
        /// Builds a readable summary: the three-part bracketed name, a blank line, then the type
        /// details. Unlike BuildColumnDefinition, nullability comes before IDENTITY, and a default
        /// goes in its own paragraph after two line breaks. Computed columns again stop after their
        /// expression.
        /// </summary>
        public static string BuildColumnDetails(SqlColumnMetadata column)
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine(
                QuoteName(column.SchemaName) +
                "." +
                QuoteName(column.ObjectName) +
                "." +
                QuoteName(column.ColumnName));

            result.AppendLine();

            if (column.IsComputed)
            {
                result.Append("AS ");
                result.Append(column.ComputedDefinition);

                if (column.IsPersisted)
                {
                    result.Append(" PERSISTED");
                }

                return result.ToString();
            }

            result.Append(GetFormattedDataType(column));

            result.Append(column.IsNullable ? " NULL" : " NOT NULL");

            if (column.IsIdentity)
            {
                result.Append(
                    " IDENTITY(" +
                    FormatNumber(column.IdentitySeed) +
                    "," +
                    FormatNumber(column.IdentityIncrement) +
                    ")");
            }

            if (!string.IsNullOrWhiteSpace(column.DefaultDefinition))
            {
                result.AppendLine();
                result.AppendLine();

                if (!string.IsNullOrWhiteSpace(
                    column.DefaultConstraintName))
                {
                    result.Append(
                        "CONSTRAINT " +
                        QuoteName(column.DefaultConstraintName) +
                        " ");
                }

                result.Append(
                    "DEFAULT " + column.DefaultDefinition);
            }

            return result.ToString();
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, and the optional digits drop
        /// trailing zeros, so 1.000m gives 1 and 0.50m gives 0.5. Up to 28 fractional digits are
        /// kept, which is decimal's full scale.
        /// </summary>
        private static string FormatNumber(decimal value)
        {
            return value.ToString(
                "0.############################",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Doubles any ']' inside the name, so a]b becomes [a]]b]. Null, empty or whitespace input
        /// yields [].
        /// </summary>
        private static string QuoteName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "[]";
            }

            return "[" + value.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Gives outside callers the same type text that appears in the CREATE TABLE output.
        /// </summary>
        public static string GetColumnDataType(SqlColumnMetadata column)
        {
            return GetFormattedDataType(column);
        }
    }
}
