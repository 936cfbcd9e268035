/*
 * Finds the SQL object name under the editor cursor and splits it into database, schema and object
 * parts. Resolve widens the span left and right from the cursor while the characters are letters,
 * digits, underscores, dots or brackets. It then strips the brackets, splits the text on dots, and
 * fills any missing parts from the default database and the dbo schema.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System;

namespace selreLor.Parsing
{
    internal sealed class SqlObjectReference
    {
        public string DatabaseName { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }
    }

    internal static class SqlObjectReferenceResolver
    {
        public static SqlObjectReference Resolve(
            TextSelection selection,
            string defaultDatabase)
        {
            // The EnvDTE text objects must be used on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread();

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();

            EditPoint start = cursor.CreateEditPoint();
            EditPoint end = cursor.CreateEditPoint();

            // AbsoluteCharOffset starts at 1, so the loop stops at the start of the document. Each
            // step reads the one character to the left and stops at the first character that
            // cannot be part of a name.
            while (start.AbsoluteCharOffset > 1)
            {
                var tempStart = start.CreateEditPoint();
                tempStart.CharLeft(1);

                var previous = tempStart.GetText(start);

                if (string.IsNullOrEmpty(previous) ||
                    !IsObjectChar(previous[0]))
                {
                    break;
                }

                start.CharLeft(1);
            }

            // Mirrors the left scan and moves right until the end of the document or the first
            // character that cannot be part of a name.
            while (!end.AtEndOfDocument)
            {
                var tempEnd = end.CreateEditPoint();
                tempEnd.CharRight(1);

                var next = end.GetText(tempEnd);

                if (string.IsNullOrEmpty(next) ||
                    !IsObjectChar(next[0]))
                {
                    break;
                }

                end.CharRight(1);
            }

            string text = start.GetText(end).Trim();

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // For example, "[Sales].[Orders]" becomes "Sales.Orders". Spaces are not counted as
            // name characters, so a bracketed name that contains a space is cut at the space.
            text = text.Replace("[", "")
                       .Replace("]", "");

            var parts = text.Split(
                new[] { '.' },
                StringSplitOptions.RemoveEmptyEntries);

            // Text made only of dots and brackets names no object.
            if (parts.Length == 0)
            {
                return null;
            }

            // A bare name takes the default database and the dbo schema.
            if (parts.Length == 1)
            {
                return new SqlObjectReference
                {
                    DatabaseName = defaultDatabase,
                    SchemaName = "dbo",
                    ObjectName = parts[0]
                };
            }

            if (parts.Length == 2)
            {
                return new SqlObjectReference
                {
                    DatabaseName = defaultDatabase,
                    SchemaName = parts[0],
                    ObjectName = parts[1]
                };
            }

            // With three or more parts, the last three are used, so "srv.db.sch.obj" drops "srv".
            return new SqlObjectReference
            {
                DatabaseName = parts[parts.Length - 3],
                SchemaName = parts[parts.Length - 2],
                ObjectName = parts[parts.Length - 1]
            };
        }

        private static bool IsObjectChar(char c)
        {
            return char.IsLetterOrDigit(c)
                   || c == '_'
                   || c == '.'
                   || c == '['
                   || c == ']';
        }
    }
}
