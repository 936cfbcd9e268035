/*
 * Pulls parameter default values out of a procedure's source text. GetDefaultValues parses the
 * text and walks the tree with ProcedureParameterVisitor. The visitor copies each default exactly
 * as written by slicing the original string at the fragment's offsets. The result maps each
 * parameter name to that text.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;

namespace selreLor.Parsing
{
    internal static class StoredProcedureParameterParser
    {
        public static Dictionary<string, string> GetDefaultValues(string definition)
        {
            // Keys are compared case-insensitively so they can be matched against parameter names
            // from the catalog. An empty dictionary means there are no defaults.
            var result = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(definition))
            {
                return result;
            }

            var parser = new TSql160Parser(true);

            using (var reader = new StringReader(definition))
            {
                var fragment = parser.Parse(reader, out var errors);

                // Any parse error returns an empty dictionary, so no defaults are reported for
                // that procedure.
                if (errors != null && errors.Count > 0)
                {
                    return result;
                }

                // The visitor needs the original text because fragment offsets point into it.
                var visitor = new ProcedureParameterVisitor(definition, result);
                fragment.Accept(visitor);
            }

            return result;
        }

        private sealed class ProcedureParameterVisitor : TSqlFragmentVisitor
        {
            private readonly string _sql;
            private readonly Dictionary<string, string> _result;

            public ProcedureParameterVisitor(
                string sql,
                Dictionary<string, string> result)
            {
                _sql = sql;
                _result = result;
            }

            public override void ExplicitVisit(ProcedureParameter node)
            {
                if (node?.VariableName == null || node.Value == null)
                {
                    return;
                }

                var name = node.VariableName.Value;
                var value = GetFragmentText(node.Value);

                if (!string.IsNullOrWhiteSpace(name) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    // If the same name appears again, the later value overwrites the earlier one.
                    _result[name] = value.Trim();
                }

                base.ExplicitVisit(node);
            }

            private string GetFragmentText(TSqlFragment fragment)
            {
                if (fragment == null)
                {
                    return null;
                }

                // Offsets that are negative, zero-length or past the end of the text give null,
                // and that parameter is then skipped.
                if (fragment.StartOffset < 0 ||
                    fragment.FragmentLength <= 0)
                {
                    return null;
                }

                if (fragment.StartOffset + fragment.FragmentLength > _sql.Length)
                {
                    return null;
                }

                return _sql.Substring(
                    fragment.StartOffset,
                    fragment.FragmentLength);
            }
        }
    }
}
