/*
 * Supplies a single read-only fingerprint string to its consumers.
 */
namespace SolviTia.Core.Services
{
    public interface IFingerprintProvider
    {
        string Fingerprint { get; }
    }
}
