using System.Security.Cryptography;

namespace ELM.Licensing.Verification;

/// <summary>
/// Declares a lookup that returns an RSA key for a key identifier.
/// </summary>
public interface IPublicKeyStore
{
    RSA GetByKeyId(string keyId);
}
