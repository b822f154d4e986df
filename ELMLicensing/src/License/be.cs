/*
 * Unpacks a packed payload: a length-prefixed header, masked by XOR with the IV stored after it,
 * names a cipher, a key source and flags. The rest of the source is then decrypted, inflated,
 * both, or copied as is into a MemoryStream returned at position 0. ir turns the header's code
 * into an algorithm, it copies raw streams, and az.ha does the decompression.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace License;

#region Interface

internal class be
{
    static be() { }
    public static Stream iq(Stream source)
    {
        int headerLength; byte[] header;
        int ivLength; byte[] iv;
        int index;
        MemoryStream output;

        BinaryReader reader = new BinaryReader(source);
        byte flags; SymmetricAlgorithm algorithm; BinaryReader headerReader; byte algorithmCode; byte keyOffset; int keyLength;
        // Layout: UInt16 header length, header bytes, one IV-length byte, IV bytes, then the
        // payload up to the end of the stream.
        headerLength = reader.ReadUInt16();
        header = new byte[headerLength]; reader.Read(header, 0, headerLength);
        ivLength = reader.ReadByte(); iv = new byte[ivLength]; reader.Read(iv, 0, iv.Length);
        // The IV repeats across the header; a zero IV length with a non-empty header throws
        // DivideByZeroException.
        for (index = 0; index < headerLength; index++) { header[index] ^= iv[index % ivLength]; }
        flags = 0; algorithm = null;
        using (headerReader = new BinaryReader(new MemoryStream(header, false)))
        {
            headerReader.ReadString();
            flags = headerReader.ReadByte();
            algorithmCode = headerReader.ReadByte();
            keyOffset = headerReader.ReadByte();
            keyLength = headerReader.ReadByte();
            byte[] key = new byte[keyLength];
            headerReader.Read(key, 0, keyLength);
            // With keyOffset below 64, the key field is read twice and the second keyLength bytes
            // become the key. Otherwise the key comes from the assembly's public key at keyOffset
            // + 12. Example: offset 64 and length 16 take bytes 76-91.
            if (keyOffset < 64) { headerReader.Read(key, 0, keyLength); }
            else
            {
                byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (publicKey == null) { throw new InvalidOperationException(); }
                Buffer.BlockCopy(publicKey, keyOffset + 12, key, 0, keyLength);
            }
            algorithm = ir(algorithmCode);
            algorithm.IV = iv;
            algorithm.Key = key;
        }
        output = new MemoryStream();
        // Flag bit 2 decrypts the payload, and bit 1 then also inflates it. Without bit 2, only
        // flags exactly 1 inflates, and anything else is copied raw. Example: 3 decrypts and
        // inflates, while 5 copies raw.
        if ((flags & 2) != 0)
        {
            // This CryptoStream constructor does not leave the inner stream open, so disposing it
            // also closes the source stream.
            using (CryptoStream cs = new CryptoStream(reader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                it(cs, output);
            }

            if ((flags & 1) != 0)
            {
                output.Position = 0;
                MemoryStream inflated = new MemoryStream();
                az.ha(output, inflated);
                output = inflated;
            }
        }
        else
        {
            if (flags == 1)
            {
                az.ha(reader.BaseStream, output);
            }
            else
            {
                it(reader.BaseStream, output);
            }
        }
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// Codes 1-7 choose the algorithm; any other code throws NotSupportedException.
    /// </summary>
    public static SymmetricAlgorithm ir(byte code)
    {
        switch (code)
        {
            case 1:
                return DES.Create();
            case 2:
                return Aes.Create();
            case 3:
                return TripleDES.Create();
            case 4:
                return Rijndael.Create();
            case 5:
                return RC2.Create();
            case 6:
                return new bd();
            case 7:
                return new bf();
        }
        throw new NotSupportedException(string.Format("Not supported encryption code {0}", code));
    }

    /// <summary>
    /// Copies in 4096-byte chunks until Read returns 0.
    /// </summary>
    public static void it(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        while (true)
        {
            int count = source.Read(buffer, 0, buffer.Length);
            if (count <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, count);
        }
    }
}
#endregion
