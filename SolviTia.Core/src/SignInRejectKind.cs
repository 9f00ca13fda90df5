/*
 * Reasons a sign-in is rejected: the config lacks an account login, or the login does not match
 * the profile.
 */
namespace SolviTia.Core
{
    public enum SignInRejectKind
    {
        ConfigMissingAccountLogin,
        WrongLoginForProfile
    }
}
