/*
 * Holds the most recent config response; the signature allows setting null.
 */
using SolviTia.Core.Api;

namespace SolviTia.Core.Services
{
    public interface IConfigStore
    {
        ConfigResponse? LastConfig { get; }
        void SetLastConfig(ConfigResponse? config);
    }
}
