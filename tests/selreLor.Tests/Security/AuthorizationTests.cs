/*
 * Checks that a user missing from AuthorizedUsers.Users is refused by both the service and the
 * command helper.
 */
using selreLor.Security;
using Xunit;

namespace selreLor.Tests.Security
{
    public class AuthorizationTests
    {
        [Fact]
        public void AUserNotOnTheListIsRefused()
        {
            // A null user name is compared as empty; without this precondition the two refusals
            // would prove nothing.
            Assert.DoesNotContain(UserAuthorizationService.GetCurrentUserName() ?? "", AuthorizedUsers.Users);
            Assert.False(UserAuthorizationService.IsCurrentUserAuthorized());
            Assert.False(AuthorizationCommandHelper.IsAuthorized());
        }
    }
}
