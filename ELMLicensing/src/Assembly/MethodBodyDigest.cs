using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ELM.Licensing.Assembly;

/// <summary>
/// SHA-256 over the IL of the enforcement methods, each prefixed by its declaring type and
/// name, so a patched body changes the digest.
/// </summary>
internal static class MethodBodyDigest
{
    public static byte[] Compute(IReadOnlyList<MethodBase> methods)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (MethodBase method in methods)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(method.DeclaringType?.FullName + "::" + method + "\n"));
            hash.AppendData(method.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>());
        }
        return hash.GetHashAndReset();
    }
}
