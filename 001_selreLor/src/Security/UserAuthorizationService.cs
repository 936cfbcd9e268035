/*
 * Checks the current Windows account name against AuthorizedUsers. If reading the identity fails,
 * the name is null. A null or blank name is always treated as not authorized.
 */
using System;
using System.Security.Principal;

namespace selreLor.Security
{
    internal static class UserAuthorizationService
    {
        public static bool IsCurrentUserAuthorized()
        {
            var currentUserName = GetCurrentUserName();
            if (string.IsNullOrWhiteSpace(currentUserName))
                return false;

            return AuthorizedUsers.Users.Contains(currentUserName);
        }

        public static string GetCurrentUserName()
        {
            try
            {
                return WindowsIdentity.GetCurrent()?.Name;
            }
            catch
            {
                return null;
            }
        }
    }
}
