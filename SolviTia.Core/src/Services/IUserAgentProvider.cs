/*
 * Gives the current user-agent string and lets a server-supplied value, which may be null, update
 * it.
 */
namespace SolviTia.Core.Services
{
    public interface IUserAgentProvider
    {
        string CurrentUserAgent { get; }
        void UpdateFromServer(string? expectedUserAgent);
    }
}
