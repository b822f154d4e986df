using System.Security.Cryptography;
using System.Text;

namespace ELM.Licensing.Assembly;

/// <summary>
/// Two independent encodings of one key fingerprint, so a patch that changes one replica
/// shows as the two no longer agreeing.
/// </summary>
internal static class ModulusReplicas
{
    private static readonly byte[] s_maskA = SHA256.HashData(Encoding.ASCII.GetBytes("elmx.replica.a"));
    private static readonly byte[] s_maskB = SHA256.HashData(Encoding.ASCII.GetBytes("elmx.replica.b"));

    /// <summary>The fingerprint masked in order.</summary>
    public static byte[] EncodeA(byte[] fingerprint) => Mask(fingerprint, s_maskA);

    /// <summary>The fingerprint reversed, then masked with the other mask.</summary>
    public static byte[] EncodeB(byte[] fingerprint)
    {
        byte[] reversed = (byte[])fingerprint.Clone();
        Array.Reverse(reversed);
        return Mask(reversed, s_maskB);
    }

    /// <summary>Whether both replicas encode <paramref name="fingerprint"/>.</summary>
    public static bool Agree(byte[] replicaA, byte[] replicaB, byte[] fingerprint)
        => CryptographicOperations.FixedTimeEquals(replicaA, EncodeA(fingerprint))
           && CryptographicOperations.FixedTimeEquals(replicaB, EncodeB(fingerprint));

    private static byte[] Mask(byte[] data, byte[] mask)
    {
        byte[] result = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = (byte)(data[i] ^ mask[i % mask.Length]);
        return result;
    }
}
