/*
 * Decides whether the current user may use gated commands. When the EnableUserAuthorization flag
 * is off, every user passes; when it is on, the Windows account must be in the authorized list.
 * Apply copies that result onto a menu command's Enabled and Visible state.
 */
#pragma warning disable VSTHRD010, VSTHRD100
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace selreLor.Security
{
    internal static class AuthorizationCommandHelper
    {
        public static void Apply(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Apply));

            if (command == null)
                return;

            var authorized = !Features.FeatureFlags.EnableUserAuthorization || UserAuthorizationService.IsCurrentUserAuthorized();

            // Supported stays true, so an unauthorized user gets a hidden command rather than an
            // unknown one.
            command.Supported = true;
            command.Enabled = authorized;
            command.Visible = authorized;
        }

        public static bool IsAuthorized()
        {
            return !Features.FeatureFlags.EnableUserAuthorization || UserAuthorizationService.IsCurrentUserAuthorized();
        }
    }
}
