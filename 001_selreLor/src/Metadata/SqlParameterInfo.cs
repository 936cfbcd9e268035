/*
 * Describes one routine parameter as read from sys.parameters. TypeDeclaration rebuilds the T-SQL
 * type text from the type name and the size fields.
 */
using System;

namespace selreLor.Metadata
{
    internal sealed class SqlParameterInfo
    {
        public string Name { get; set; }

        public string TypeName { get; set; }

        /// <summary>
        /// Storage length in bytes, with -1 meaning MAX.
        /// </summary>
        public short MaxLength { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public bool IsOutput { get; set; }

        public string DefaultValue { get; set; }

        /// <summary>
        /// For example, a varchar column with MaxLength 50 gives "varchar(50)", and a length of -1
        /// gives "varchar(MAX)". A null TypeName falls through to the default case and returns
        /// null.
        /// </summary>
        public string TypeDeclaration
        {
            get
            {
                switch (TypeName?.ToLowerInvariant())
                {
                    case "varchar":
                    case "char":
                    case "varbinary":
                    case "binary":

                        if (MaxLength != -1)
                        {
                            return $"{TypeName}({MaxLength})";
                        }

                        return $"{TypeName}(MAX)";

                    case "nvarchar":
                    case "nchar":

                        if (MaxLength != -1)
                        {
                            // The n-types store two bytes per character, so nvarchar with
                            // MaxLength 100 is declared as nvarchar(50).
                            return $"{TypeName}({MaxLength / 2})";
                        }

                        return $"{TypeName}(MAX)";

                    case "decimal":
                    case "numeric":

                        // For example, Precision 18 and Scale 2 give "decimal(18,2)".
                        return $"{TypeName}({Precision},{Scale})";

                    case "time":
                    case "datetime2":
                    case "datetimeoffset":

                        // For these types, fractional-second precision is held in Scale. For
                        // example, datetime2 with Scale 7 gives "datetime2(7)".
                        return $"{TypeName}({Scale})";

                    default:

                        // Any other type, such as int or a user type, is written as its bare name.
                        return TypeName;
                }
            }
        }
    }
}
