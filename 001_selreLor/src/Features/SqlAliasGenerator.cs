/*
 * Builds a short table alias from an object name, after trimming it and removing one pair of
 * surrounding brackets. A name with underscores gives one or more letters per part, and then the
 * whole alias is upper-cased. Any other name gives its capital letters, or its first three
 * characters upper-cased when it has no capitals.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace selreLor.Features
{
    internal static class SqlAliasGenerator
    {
        public static string Generate(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
                return string.Empty;

            objectName = objectName.Trim();

            if (objectName.StartsWith("[") && objectName.EndsWith("]") && objectName.Length > 2)
                objectName = objectName.Substring(1, objectName.Length - 2);

            var sb = new StringBuilder();

            if (objectName.Contains("_"))
            {
                var parts = objectName.Split(
                    new[] { '_' },
                    StringSplitOptions.RemoveEmptyEntries);

                foreach (var part in parts)
                {
                    var value = part.Trim();

                    if (value.Length == 0)
                        continue;

                    // A part made only of capitals or digits adds just its first character, so
                    // User_ID gives UI and tbl_customer_orders gives TCO.
                    if (Regex.IsMatch(value, "^[A-Z0-9]+$"))
                    {
                        sb.Append(value[0]);
                        continue;
                    }

                    var upper = new string(value.Where(char.IsUpper).ToArray());

                    if (!string.IsNullOrEmpty(upper))
                        sb.Append(upper);
                    else
                        sb.Append(value[0]);
                }

                return sb.ToString().ToUpperInvariant();
            }

            // OrderDetails gives OD; customers, which has no capitals, gives CUS, and a two-letter
            // name such as ab gives AB.
            foreach (var c in objectName)
            {
                if (char.IsUpper(c))
                    sb.Append(c);
            }

            if (sb.Length > 0)
                return sb.ToString();

            return objectName.Substring(
                0,
                Math.Min(3, objectName.Length)).ToUpperInvariant();
        }
    }
}
