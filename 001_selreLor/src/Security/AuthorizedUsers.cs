using System;
using System.Collections.Generic;

namespace selreLor.Security
{
    internal static class AuthorizedUsers
    {
        internal static readonly HashSet<string> Users = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"EXAMPLEDOM\JANE.DOE"
        };
    }
}
