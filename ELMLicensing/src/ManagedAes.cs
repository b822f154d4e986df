/*
 * Implements AES decryption in managed code as a SymmetricAlgorithm that supports only CBC. The
 * S-box, its inverse, the round constants and the InvMixColumns multiply tables are all computed
 * once, at type initialization, from the GF(2^8) multiply in gmul. CreateDecryptor checks its
 * arguments and hands the key, IV and padding mode to a private transform. That transform expands
 * the key into round keys and decrypts block by block, carrying the CBC chaining value from one
 * call to the next. When padding is on, it holds back the last ciphertext block until
 * TransformFinalBlock, where the padding is removed.
 */
using System;
using System.Security.Cryptography;

namespace ELM.Licensing;

internal sealed class ManagedAes : SymmetricAlgorithm
{
    private static readonly byte[] Sbox = BuildSbox();
    /// <summary>
    /// Static initializers run in textual order, so Sbox must stay declared above this line, which
    /// reads it.
    /// </summary>
    private static readonly byte[] InverseSbox = BuildInverseSbox(Sbox);
    private static readonly byte[] Rcon = BuildRcon();
    /// <summary>
    /// Each table holds gmul(i, n) for one of the inverse MixColumns coefficients 9, 11, 13 and 14.
    /// </summary>
    private static readonly byte[] Lt9 = BuildXtimeTable(9);
    private static readonly byte[] Lt11 = BuildXtimeTable(11);
    private static readonly byte[] Lt13 = BuildXtimeTable(13);
    private static readonly byte[] Lt14 = BuildXtimeTable(14);

    public ManagedAes()
    {
        // Keys of 128, 192 and 256 bits are legal, and the block is always 128 bits. Defaults are
        // a 256-bit key, CBC and PKCS7.
        LegalKeySizesValue = [new KeySizes(128, 256, 64)];
        LegalBlockSizesValue = [new KeySizes(128, 128, 0)];
        BlockSizeValue = 128;
        KeySizeValue = 256;
        FeedbackSizeValue = 128;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.PKCS7;
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (iv == null)
        {
            throw new ArgumentNullException(nameof(iv));
        }

        // Mode is checked only here, so setting a non-CBC mode fails only when a decryptor is
        // requested.
        if (ModeValue != CipherMode.CBC)
        {
            throw new CryptographicException("Only CBC mode is supported.");
        }

        return new AesCbcPkcs7DecryptTransform(key, iv, PaddingValue);
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) =>
        throw new NotSupportedException("ManagedAes decrypts only.");

    public override void GenerateIV() =>
        IVValue = RandomBytes(16);

    /// <summary>
    /// The length follows KeySize, so the default of 256 bits gives 32 bytes.
    /// </summary>
    public override void GenerateKey() =>
        KeyValue = RandomBytes(KeySizeValue / 8);

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    /// <summary>
    /// Because Sbox is a permutation of 0..255, every slot of the inverse is written exactly once.
    /// </summary>
    private static byte[] BuildInverseSbox(byte[] sbox)
    {
        var inverse = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            inverse[sbox[i]] = (byte)i;
        }

        return inverse;
    }

    /// <summary>
    /// Each entry is the GF(2^8) inverse put through the AES affine step: the inverse XORed with
    /// its left rotations by 1 to 4 bits, then with 0x63. Rotated bits above bit 7 are dropped by
    /// the final byte cast. Example: i = 1 has inverse 1, giving 0x01^0x02^0x04^0x08^0x10 = 0x1f,
    /// and 0x1f^0x63 = 0x7c.
    /// </summary>
    private static byte[] BuildSbox()
    {
        var sbox = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var inverse = FindPositiveMultiplicativeInverse((byte)i);
            int xformed = inverse;
            xformed ^= inverse << 1 | inverse >> 7;
            xformed ^= inverse << 2 | inverse >> 6;
            xformed ^= inverse << 3 | inverse >> 5;
            xformed ^= inverse << 4 | inverse >> 4;
            xformed ^= 0x63;
            sbox[i] = (byte)xformed;
        }

        return sbox;
    }

    /// <summary>
    /// The constants are successive doublings: 0x01, 0x02, up to 0x80. Doubling 0x80 overflows and
    /// reduces to 0x1b, and the next is 0x36. Ten entries cover the largest index ExpandKey asks
    /// for, which is 9, with 128-bit keys.
    /// </summary>
    private static byte[] BuildRcon()
    {
        var rcon = new byte[10];
        byte current = 1;
        for (var round = 0; round < rcon.Length; round++)
        {
            rcon[round] = current;
            current = gmul(current, 2);
        }

        return rcon;
    }

    /// <summary>
    /// Finds the inverse by brute force over the 255 nonzero candidates. Zero has no inverse and
    /// maps to zero, which the S-box needs.
    /// </summary>
    private static byte FindPositiveMultiplicativeInverse(byte value)
    {
        if (value == 0)
        {
            return 0;
        }

        for (var candidate = 1; candidate < 256; candidate++)
        {
            if (gmul(value, (byte)candidate) == 1)
            {
                return (byte)candidate;
            }
        }

        return 0;
    }

    private static byte[] BuildXtimeTable(byte multiplicand)
    {
        var table = new byte[256];
        for (var i = 0; i < table.Length; i++)
        {
            table[i] = gmul((byte)i, multiplicand);
        }

        return table;
    }

    /// <summary>
    /// Multiplication in GF(2^8).
    /// </summary>
    private static byte gmul(byte a, byte b)
    {
        // Shift-and-add: for each set bit of b, the current multiple of a is XORed into the
        // product. Then a is doubled and reduced by 0x1b when bit 7 was set. Example: gmul(0x80,
        // 2) doubles 0x80 into 0x1b, and bit 1 then adds it, returning 0x1b.
        var product = 0;
        int temp = a;
        for (int multiplier = b; multiplier != 0; multiplier >>= 1)
        {
            if ((multiplier & 1) != 0)
            {
                product ^= temp;
            }

            var carry = (temp & 0x80) != 0;
            temp = temp << 1 & 0xff;
            if (carry)
            {
                temp ^= 0x1b;
            }
        }

        return (byte)product;
    }

    /// <summary>
    /// Keeps mutable CBC state: ivValue always holds the previous ciphertext block, and tempBlock
    /// holds a withheld block. Calls must therefore come in stream order, and the transform is
    /// single-use.
    /// </summary>
    private sealed class AesCbcPkcs7DecryptTransform : ICryptoTransform
    {
        private readonly byte[] roundKeyState;
        private readonly int rounds;
        private readonly PaddingMode padding;
        private bool tempBlockSaved;
        private readonly byte[] ivValue = new byte[16];
        private readonly byte[] cipherBlock = new byte[16];
        /// <summary>
        /// This block is decrypted in place, while cipherBlock keeps the untouched ciphertext to
        /// become the next chaining value.
        /// </summary>
        private readonly byte[] cipherSaveRegister = new byte[16];
        private readonly byte[] tempBlock = new byte[16];

        public AesCbcPkcs7DecryptTransform(byte[] key, byte[] iv, PaddingMode paddingMode)
        {
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            {
                throw new CryptographicException("Invalid key size.");
            }

            if (iv.Length != 16)
            {
                throw new CryptographicException("Invalid initialization vector size.");
            }

            padding = paddingMode;
            // Rounds are Nk + 6: 16-byte keys give 10 rounds, 24-byte keys 12, and 32-byte keys
            // 14.
            rounds = key.Length / 4 + 6;
            roundKeyState = ExpandKey(key, rounds);
            Buffer.BlockCopy(iv, 0, ivValue, 0, 16);
        }

        public bool CanReuseTransform => false;
        public bool CanTransformMultipleBlocks => true;
        public int InputBlockSize => 16;
        public int OutputBlockSize => 16;

        public void Dispose()
        {
            Array.Clear(roundKeyState, 0, roundKeyState.Length);
            Array.Clear(ivValue, 0, ivValue.Length);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }

            if (inputCount == 0)
            {
                return 0;
            }

            if (!doingPkcs7Padding)
            {
                return CBC(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            }

            // With padding, the last block of each call is withheld, since it may be the padded
            // final block. Example: 32 bytes in returns 16 and saves the second block. A following
            // 32 bytes returns 32: the saved block plus the first new one. A 16-byte call returns
            // 0.
            var transformedBytes = 0;
            if (tempBlockSaved)
            {
                transformedBytes += CBC(tempBlock, 0, 16, outputBuffer, outputOffset);
            }

            transformedBytes += CBC(inputBuffer, inputOffset, inputCount - 16, outputBuffer, outputOffset + transformedBytes);
            tempBlockSaved = true;
            Buffer.BlockCopy(inputBuffer, inputOffset + inputCount - 16, tempBlock, 0, 16);
            return transformedBytes;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // Decrypts any withheld block, then the remaining input. The input must be a whole
            // number of blocks, or CBC throws. With no withheld block and no input, the result is
            // empty and no padding is checked.
            var tempBlock2Bytes = doingPkcs7Padding && tempBlockSaved ? 16 : 0;
            var outputSize = tempBlock2Bytes + inputCount;
            if (outputSize == 0)
            {
                return [];
            }

            var outputBytes = new byte[outputSize];
            var transformedBytes = 0;
            if (tempBlock2Bytes != 0)
            {
                transformedBytes += CBC(tempBlock, 0, 16, outputBytes, 0);
                tempBlockSaved = false;
            }

            if (inputCount != 0)
            {
                CBC(inputBuffer, inputOffset, inputCount, outputBytes, transformedBytes);
            }

            if (!doingPkcs7Padding)
            {
                return outputBytes;
            }

            // The pad length in the last byte must be between 1 and 16 and no more than the output
            // length. Example: 32 decrypted bytes ending in 0x04 yield the first 28.
            int paddingAmount = outputBytes[^1];
            if (paddingAmount <= 0 || paddingAmount > 16 || paddingAmount > outputBytes.Length)
            {
                throw new CryptographicException("Invalid padding.");
            }

            var trimmed = new byte[outputBytes.Length - paddingAmount];
            Buffer.BlockCopy(outputBytes, 0, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        /// <summary>
        /// Every mode except None and Zeros gets PKCS7 handling, both withholding and trimming;
        /// Zeros output comes back untrimmed.
        /// </summary>
        private bool doingPkcs7Padding => padding is not PaddingMode.None and not PaddingMode.Zeros;

        /// <summary>
        /// Each plaintext block is the inverse cipher of its ciphertext, XORed with the previous
        /// ciphertext block (the IV for the first block). Returns inputCount.
        /// </summary>
        private int CBC(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }

            var block = 0;
            var transformedCount = 0;
            while (block < inputCount)
            {
                // Copying the ciphertext out before writing output keeps chaining correct when
                // input and output share the same array and offset.
                Buffer.BlockCopy(inputBuffer, inputOffset + block, cipherBlock, 0, 16);
                Buffer.BlockCopy(cipherBlock, 0, cipherSaveRegister, 0, 16);

                ManagedBlockDecrypt(cipherSaveRegister);
                for (var index = 0; index < 16; index++)
                {
                    outputBuffer[outputOffset + transformedCount + index] = (byte)(cipherSaveRegister[index] ^ ivValue[index]);
                }

                Buffer.BlockCopy(cipherBlock, 0, ivValue, 0, 16);
                transformedCount += 16;
                block += 16;
            }

            return transformedCount;
        }

        /// <summary>
        /// AES key schedule over 4-byte words. The first Nk words are the key itself. Each later
        /// word is word[i - Nk] XOR temp, where temp is the previous word. At every Nk-th word,
        /// temp is rotated, S-boxed and XORed with a round constant; for Nk = 8 it is also S-boxed
        /// at i % 8 == 4. A 16-byte key yields 44 words (176 bytes).
        /// </summary>
        private static byte[] ExpandKey(byte[] key, int rounds)
        {
            var keyLength = key.Length / 4;
            var expandedKeySize = 4 * (rounds + 1);
            var expandedKey = new byte[expandedKeySize * 4];
            Buffer.BlockCopy(key, 0, expandedKey, 0, key.Length);
            var temp = new byte[4];
            for (var index = keyLength; index < expandedKeySize; index++)
            {
                Buffer.BlockCopy(expandedKey, (index - 1) * 4, temp, 0, 4);
                if (index % keyLength == 0)
                {
                    var value = temp[0];
                    temp[0] = Sbox[temp[1]];
                    temp[1] = Sbox[temp[2]];
                    temp[2] = Sbox[temp[3]];
                    temp[3] = Sbox[value];
                    temp[0] ^= Rcon[index / keyLength - 1];
                }
                else if (keyLength > 6 && index % keyLength == 4)
                {
                    for (var wordIndex = 0; wordIndex < 4; wordIndex++)
                    {
                        temp[wordIndex] = Sbox[temp[wordIndex]];
                    }
                }

                for (var byteIndex = 0; byteIndex < 4; byteIndex++)
                {
                    expandedKey[index * 4 + byteIndex] = (byte)(expandedKey[(index - keyLength) * 4 + byteIndex] ^ temp[byteIndex]);
                }
            }

            return expandedKey;
        }

        /// <summary>
        /// Inverse cipher: starts from the last round key and works back to round key 0, skipping
        /// InvMixColumns in the final round.
        /// </summary>
        private void ManagedBlockDecrypt(byte[] block)
        {
            AddRoundKey(block, rounds);
            for (var round = rounds - 1; round >= 1; round--)
            {
                InvShiftRows(block);
                InvSubBytes(block);
                AddRoundKey(block, round);
                InvMixColumns(block);
            }

            InvShiftRows(block);
            InvSubBytes(block);
            AddRoundKey(block, 0);
        }

        private void AddRoundKey(byte[] block, int round)
        {
            var roundKey = round * 16;
            for (var index = 0; index < 16; index++)
            {
                block[index] ^= roundKeyState[roundKey + index];
            }
        }

        private static void InvSubBytes(byte[] block)
        {
            for (var index = 0; index < 16; index++)
            {
                block[index] = InverseSbox[block[index]];
            }
        }

        /// <summary>
        /// The block is column-major (column * 4 + row). Row r rotates right by r: row 1 by one,
        /// row 2 by swapping pairs, and row 3 by three, done as one step left.
        /// </summary>
        private static void InvShiftRows(byte[] block)
        {
            var temp = block[13];
            block[13] = block[9];
            block[9] = block[5];
            block[5] = block[1];
            block[1] = temp;
            temp = block[2];
            block[2] = block[10];
            block[10] = temp;
            temp = block[14];
            block[14] = block[6];
            block[6] = temp;
            temp = block[3];
            block[3] = block[7];
            block[7] = block[11];
            block[11] = block[15];
            block[15] = temp;
        }

        /// <summary>
        /// Reads each column into locals first, because every output byte uses all four input
        /// bytes.
        /// </summary>
        private static void InvMixColumns(byte[] block)
        {
            for (var column = 0; column < 4; column++)
            {
                var offset = column * 4;
                var b0 = block[offset];
                var b1 = block[offset + 1];
                var b2 = block[offset + 2];
                var b3 = block[offset + 3];
                block[offset] = (byte)(Lt14[b0] ^ Lt11[b1] ^ Lt13[b2] ^ Lt9[b3]);
                block[offset + 1] = (byte)(Lt9[b0] ^ Lt14[b1] ^ Lt11[b2] ^ Lt13[b3]);
                block[offset + 2] = (byte)(Lt13[b0] ^ Lt9[b1] ^ Lt14[b2] ^ Lt11[b3]);
                block[offset + 3] = (byte)(Lt11[b0] ^ Lt13[b1] ^ Lt9[b2] ^ Lt14[b3]);
            }
        }
    }
}

internal struct KeysState
{
    public int First;
    public int Second;
}
