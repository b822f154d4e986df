/*
 * Returns its input unchanged in both directions, so a store using it writes the serialized bytes
 * as they are.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    /// <summary>
    /// Stores secrets unprotected.
    /// </summary>
    public sealed class PlaintextServiceSecretProtector : IServiceSecretProtector
    {
        public byte[] Protect(byte[] plain)
        {
            return plain;
        }

        public byte[] Unprotect(byte[] protectedBytes)
        {
            return protectedBytes;
        }
    }
}
