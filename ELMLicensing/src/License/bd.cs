/*
 * Acts as both the algorithm and its own transform. CreateEncryptor and CreateDecryptor return the
 * same instance, so encrypting and decrypting are the same byte-wise XOR driven by the instance's
 * Key and IV.
 */
using System;
using System.Security.Cryptography;

namespace License;

/// <summary>
/// Implements simple XOR based encryption/decryption algorithm.
/// </summary>
internal sealed class bd : SymmetricAlgorithm, ICryptoTransform
{
    public bd()
	{
		// Key and block sizes are fixed at 128 bits, the 16 bytes that GenerateKey and GenerateIV
		// produce.
		LegalKeySizesValue = new KeySizes[] {new KeySizes(128, 128, 0)};
		KeySize = 128;
		LegalBlockSizesValue = new KeySizes[] {new KeySizes(128, 128, 0)};
		BlockSize = 128;
	}

	public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
	{
		key.CopyTo(Key, 0);
		iv.CopyTo(IV, 0);

		return this;
	}

	public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
	{
		key.CopyTo(Key, 0);
		iv.CopyTo(IV, 0);

		return this;
	}

	public override void GenerateIV()
	{
		var data = new byte[16];
		RandomNumberGenerator.Fill(data);
		IV = data;
	}

	public override void GenerateKey()
	{
		var data = new byte[16];
		RandomNumberGenerator.Fill(data);
		Key = data;
	}


	/// <summary>
	/// Output byte x is input byte x XORed with Key[IV[x mod IV length] mod Key length]. x restarts
	/// at 0 on every call, so the key stream depends on the position within each call. Example: if
	/// IV[0] is 20 and the key has 16 bytes, byte 0 is XORed with Key[4].
	/// </summary>
	public int TransformBlock(byte[] input, int offset, int count, byte[] output, int outpos)
	{
		int numKey = Key.Length;
        int numIV = IV.Length;

		// Generates weak XOR key stream and applies it to the input data
		var x = 0;
		for (x = 0; x < count; x++)
		{
			var iv = IV[x % numIV];
			output[x + outpos] = (byte) (input[x + offset] ^ Key[iv % numKey]);
		}

		return count;
	}

	public byte[] TransformFinalBlock(byte[] input, int offset, int count)
	{
		var output = new byte[count];

		TransformBlock(input, offset, count, output, 0);

		return output;
	}

	public bool CanReuseTransform
	{
		get { return true; }
	}

	public bool CanTransformMultipleBlocks
	{
		get { return true; }
	}

	/// <summary>
	/// Reports 16-byte blocks, but TransformBlock accepts any count.
	/// </summary>
	public int InputBlockSize
	{
		get { return 16; }
	}

	public int OutputBlockSize
	{
		get { return 16; }
	}
}
