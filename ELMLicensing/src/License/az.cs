/*
 * Decompresses a bit-packed sequence of blocks from one stream into another. ha pulls output
 * through an Inflater in 81920-byte chunks. The Inflater reads block headers and Huffman symbols
 * through a BitReader, and copies every byte it emits into an OutputWindow so later
 * back-references can read recent output. Blocks are either stored raw, or coded with the fixed
 * tables in ar.fn or with tables built from code lengths carried in the stream. Block type,
 * pending match length and distance, and the end-of-block flag live in Inflater fields between
 * Read calls, so one match or block may span several calls.
 */
using System;
using System.IO;

namespace License;

internal sealed class az
{
    public static void ha(Stream source, Stream destination)
    {
        // The loop ends when Read returns 0 after the final block; a partly filled chunk is
        // written with its exact count.
        byte[] buffer = new byte[81920];
        Inflater inflater = new Inflater(source);
        int count;
        while ((count = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, count);
        }
    }

    /// <summary>
    /// Pull-style decoder: each Read fills as much of the caller's buffer as it can, moving across
    /// block boundaries, and keeps unfinished work in its fields for the next call.
    /// </summary>
    public sealed class Inflater
    {
        private BitReader reader;
        /// <summary>
        /// Holds the most recent 32769 output bytes, which are the source for every back-reference
        /// copy.
        /// </summary>
        private readonly OutputWindow window = new OutputWindow(32769);
        private ay tables;
        /// <summary>
        /// blockType -1 means no block is open, so Read fetches a new header. distance is kept so
        /// that a match cut short by a full caller buffer can resume on the next call.
        /// </summary>
        private int blockType = -1, distance = -1;
        private bool isFinalBlock;
        private int storedRemaining;
        private long blockStart;
        private long position;
        private bool finished;
        /// <summary>
        /// Bytes of the current match not yet copied because the caller's buffer filled first.
        /// </summary>
        private int matchRemaining;
        /// <summary>
        /// True once symbol 256 has been decoded, and set from the start for stored blocks, which
        /// keeps Inflate off the Huffman path.
        /// </summary>
        private bool endOfBlock;

        public Inflater(Stream source)
        {
            this.reader = new BitReader(source);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // A zero count or a finished stream returns 0 without touching the source.
            if (((count == 0) || (finished)))
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                // ReadBlockHeader returns false once the final block has been consumed, and that
                // result marks the whole stream finished.
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }
                if (finished)
                {
                    break;
                }
                int read = Inflate(buffer, offset + total, count - total);
                // Zero output means the current block is used up, because its stored bytes are
                // gone or symbol 256 was seen. Clearing blockType makes the next pass read a new
                // header. Example: with a 5-byte stored block and count 8, Inflate returns 5, then
                // 0, and the remaining 3 bytes come from the next block.
                if (read <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }
            return total;
        }

        /// <summary>
        /// Reads the header of the next block.
        /// </summary>
        /// <returns>False if the last block has already been read; true otherwise.</returns>
        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }
            blockStart = this.reader.bitsRead;
            // The header is one bit for the final-block flag followed by a 3-bit type.
            isFinalBlock = this.reader.ReadBits(1) > 0;
            blockType = this.reader.ReadBits(3);
            if (blockType == 1)
            {
                // stored block
                this.reader.AlignToByte();
                // After byte alignment, a 16-bit length is read and XORed with 18512 to give the
                // stored byte count; there is no second length field.
                int length = this.reader.ReadBits(16) ^ 18512;
                storedRemaining = length;
                tables = null;
                endOfBlock = true;
            }
            else if (blockType == 3)
            {
                // fixed huffman codes
                storedRemaining = 0;
                tables = ar.fn;
                endOfBlock = false;
            }
            else if (blockType == 4)
            {
                // dynamic huffman codes
                aw[] literalLengthCodes;
                aw[] distanceCodes;
                ReadDynamicTables(this.reader, out literalLengthCodes, out distanceCodes);
                storedRemaining = 0;
                tables = ar.fx(literalLengthCodes, distanceCodes);
                endOfBlock = false;
            }
            position = this.reader.bitsRead;
            return true;
        }

        private int Inflate(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == 1)
            {
                // ReadBytes reads straight from the underlying stream. This works because
                // AlignToByte emptied the bit buffer when the header was read.
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    this.reader.ReadBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!endOfBlock)
            {
                // A match left over from the previous call is finished before any new symbol is
                // decoded.
                if (matchRemaining > 0)
                {
                    CopyMatch(buffer, ref offset, ref count);
                }
                while (count > 0)
                {
                    int decoded = DecodeSymbol(this.reader, tables.gy);
                    endOfBlock = decoded == 256;// no more bytes
                    if (endOfBlock)
                    {
                        break;
                    }
                    // Symbols below 256 are literal bytes, written to the caller's buffer and to
                    // the window.
                    if (decoded < 256)
                    {
                        buffer[offset++] = (byte)decoded;
                        window.Write((byte)decoded);
                        count--;
                        continue;
                    }
                    // Symbols 257 to 285 are lengths, each followed by a distance code. Symbols
                    // above 285 produce nothing and decoding moves on.
                    if (decoded <= 285)
                    {
                        int llen = DecodeLength(this.reader, decoded);
                        distance = DecodeDistance(this.reader, tables.gz);
                        matchRemaining = llen;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                } // while
            } // if

            position = reader.bitsRead;
            return offset - start;
        }

        /// <summary>
        /// Copies up to count bytes of the pending match into buffer and the window, moving offset
        /// and reducing count. A length larger than the distance overlaps its own output, so the
        /// first distance bytes are fetched once and repeated. Example: the window ends "ab",
        /// distance 2, length 5; history is "ab", it is copied twice, then 1 more byte follows,
        /// giving "ababa".
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(matchRemaining, count);
            byte[] history = window.GetBytes(distance, Math.Min(length, distance));
            count = count - length;
            matchRemaining -= length;
            while (length > history.Length)
            {
                Array.Copy(history, 0, buffer, offset, history.Length);
                offset += history.Length;
                length -= history.Length;
                window.Write(history, 0, history.Length);
            }
            Array.Copy(history, 0, buffer, offset, length);
            offset += length;
            window.Write(history, 0, length);
        }

        #region Input OutputWindow Stream Methods

        /// <summary>
        /// Decodes and discards cnt bytes in chunks of up to 1024; returns false if the data ends
        /// first.
        /// </summary>
        public bool Skip(int cnt)
        {
            int nr;
            byte[] buf = new byte[1024];
            while (cnt > 0)
            {
                nr = Read(buf, 0, Math.Min(1024, cnt));
                if (nr <= 0) return false;
                cnt -= nr;
            }
            return true;
        }

        public void SkipToEnd()
        {
            byte[] buf = new byte[1024];
            while (Read(buf, 0, 1024) > 0) ;
        }

        #endregion

        #region Static Utility methods

        /// <summary>
        /// Walks the tree one bit at a time, going to gx on 1 and gw on 0, until it reaches a node
        /// whose gu is true; that node's gv is the symbol.
        /// </summary>
        private static int DecodeSymbol(BitReader file, ax node)
        {
            while (node != null && node.gu == false)
            {
                int nBits = file.ReadBits(1);
                node = nBits > 0 ? node.gx : node.gw;
            }
            return node.gv;
        }

        /// <summary>
        /// ar.ga fills the base length and the number of extra bits for the symbol; the extra bits
        /// are read and added to the base.
        /// </summary>
        private static int DecodeLength(BitReader file, int symbol)
        {
            ar.ga(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                return baseLength + file.ReadBits(extraBits);
            }
            return baseLength;
        }

        /// <summary>
        /// The decoded distance code indexes ar.fr for a base distance and ar.fs for an extra-bit
        /// count, and the extra bits are added to the base.
        /// </summary>
        private static int DecodeDistance(BitReader file, ax distanceTree)
        {
            int code = DecodeSymbol(file, distanceTree);
            int dist = ar.fr[code];
            int nBits = ar.fs[code];
            if (nBits > 0)
            {
                int extDist = file.ReadBits(nBits);
                return dist + extDist;
            }
            return dist;
        }

        /// <summary>
        /// The counts are 5 bits + 257 literal/length codes, 5 bits + 1 distance codes, and 4 bits
        /// + 4 code-length codes. The 3-bit code-length lengths arrive in the order given by ar.fo,
        /// and unlisted entries stay 0. Both sets of lengths are read as one run, so a repeat may
        /// cross from literal/length codes into distance codes; the run is then split at hlit.
        /// Example: 5-bit value 29 gives hlit 286.
        /// </summary>
        private void ReadDynamicTables(BitReader file, out aw[] literalLengthCodes, out aw[] distanceCodes)
        {
            int bidx;
            int hlit = file.ReadBits(5) + 257; // num literal/lengths used
            int hdist = file.ReadBits(5) + 1; // num dists used
            int hclen = file.ReadBits(4) + 4; // num codelengths used
            int[] codeLengthEncoderOrder = ar.fo;
            int[] bitLenTbl = new int[19];

            for (bidx = 0; bidx < hclen; ++bidx)
            {
                bitLenTbl[codeLengthEncoderOrder[bidx]] = file.ReadBits(3);
            }
            ax codeLengths = ar.fy(ar.fv(bitLenTbl));
            int[] literalLengths = ReadCodeLengths(file, codeLengths, hlit + hdist);
            literalLengthCodes = new aw[hlit];
            for (bidx = 0; bidx < hlit; ++bidx)
            {
                literalLengthCodes[bidx].gt = literalLengths[bidx];
            }
            ar.fw(literalLengthCodes);
            distanceCodes = new aw[hdist];
            for (bidx = 0; bidx < hdist; ++bidx)
            {
                distanceCodes[bidx].gt = literalLengths[bidx + hlit];
            }
            ar.fw(distanceCodes);
        }

        /// <summary>
        /// Reads the code lengths of the literal/length and distance codes
        /// in a dynamic Huffman code section.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader file, ax codeLengthCodes, int numCodes)
        {
            // Codes 0-15 are lengths themselves. Code 16 repeats the previous length 3-6 times, 17
            // skips 3-10 entries and 18 skips 11-138 entries, and skipped entries stay 0 because
            // the array starts zeroed. The index moves by count - 1 because the loop's own
            // increment adds the last one. Example: previous length 4 and code 16 with extra bits
            // 2 write 4 five times.
            int lenCode, lenCodeCount;
            int codeLengthIndex;
            int[] lengths = new int[numCodes];
            codeLengthIndex = 0;
            while (codeLengthIndex < numCodes)
            {
                // Read in the actual Literal/length OR distance code
                lenCode = DecodeSymbol(file, codeLengthCodes);
                if (lenCode < 16)
                {
                    lengths[codeLengthIndex] = lenCode;
                }
                else
                {
                    int repetition;
                    if (lenCode == 16)
                    {
                        // copy code length 3 to 6 times
                        lenCodeCount = 3 + file.ReadBits(2);
                        for (repetition = 0; repetition < lenCodeCount; repetition++)
                        {
                            lengths[codeLengthIndex + repetition] = lengths[codeLengthIndex - 1];
                        }
                        codeLengthIndex += lenCodeCount - 1;
                    }
                    else if (lenCode == 17)
                    {
                        lenCodeCount = 3 + file.ReadBits(3); // [3 - 10] zeros
                        codeLengthIndex += lenCodeCount - 1;
                    }
                    else if (lenCode == 18)
                    {
                        lenCodeCount = 11 + file.ReadBits(7); // [11...138]
                        codeLengthIndex += lenCodeCount - 1;
                    }
                }
                codeLengthIndex++;
            }

            return lengths;
        }

        #endregion
    }
    #region MyRegion

    /// <summary>
    /// Bits are consumed least-significant first: each new byte is ORed into the buffer above the
    /// bits already held.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer = 0;
        private int bitOffset = 0, bitCount = 0;
        System.IO.Stream stream;
        internal long bitsRead = 0;

        internal BitReader(System.IO.Stream source)
        {
            stream = source;
        }

        internal int ReadBits(int count)
        {
            bitsRead += count;
            for (int missing = count - (bitCount - bitOffset); missing > 0; missing -= 8)
            {
                // ReadByte returns -1 at end of stream, and the checked cast then throws
                // OverflowException, so reading past the end throws instead of yielding zero bits.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8; // 8 more bits
            }
            int ret = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;
            if (bitCount == bitOffset)
            {
                bitCount = bitOffset = 0;
                bitBuffer = 0;
            }
            else if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }
            return ret;
        }

        /// <summary>
        /// After any ReadBits, fewer than 8 unread bits remain, so this drops only the rest of the
        /// current byte; the dropped bits are still counted in bitsRead.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                bitsRead += bitCount - bitOffset;
            }
            bitCount = 0;
            bitOffset = 0;
            bitBuffer = 0;
        }

        /// <summary>
        /// Bypasses the bit buffer, so it must follow AlignToByte. bitsRead counts the bytes the
        /// stream actually returned.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            bitsRead += read * 8;
        }
    }
    #endregion



    /// <summary>
    /// Ring buffer of the last size bytes written; writePos is where the next byte goes.
    /// </summary>
    private sealed class OutputWindow
    {
        byte[] buffer;
        int writePos = 0;

        internal int size;
        internal long totalWritten = 0;

        internal OutputWindow(int windowSize)
        {
            size = windowSize;
            buffer = new byte[windowSize];
        }

        internal void Write(byte value)
        {
            buffer[writePos++] = value;
            if (writePos >= size) writePos = 0;
            totalWritten++;
        }

        internal void Write(byte[] source, int offset, int count)
        {
            totalWritten += count;
            // Writing size bytes or more keeps only the last size bytes. Those bytes fill the
            // array from index 0, and writePos wraps back to 0.
            if (count >= size)
            {
                Array.Copy(source, offset + count - size, buffer, 0, size);
                writePos = 0;
                return;
            }

            if (writePos + count > size)
            {
                // Example: with size 10, writePos 8 and count 5, the first 2 bytes go to indices
                // 8-9 and the other 3 to indices 0-2, leaving writePos at 3.
                int first = size - writePos, rest = (writePos + count) - size;
                Array.Copy(source, offset + first, buffer, 0, rest);
                Array.Copy(source, offset, buffer, writePos, first);
                writePos = rest;
                return;
            }
            Array.Copy(source, offset, buffer, writePos, count);
            writePos += count;
            if (writePos == size)
                writePos = 0;
        }

        /// <summary>
        /// Returns length bytes that start distance bytes before writePos; callers keep length at
        /// most distance. When distance exceeds writePos, the start lies near the array's end and
        /// may wrap. Example: size 10, writePos 2, distance 5, length 4 copies indices 7-9, then
        /// index 0.
        /// </summary>
        internal byte[] GetBytes(int distance, int length)
        {
            byte[] ret = new byte[length];
            if (writePos >= distance)
            {
                Array.Copy(buffer, writePos - distance, ret, 0, length);
                return ret;
            }
            int splitsize = distance - writePos;
            if (splitsize >= length)
            {
                Array.Copy(buffer, size - splitsize, ret, 0, length);
            }
            else
            {
                Array.Copy(buffer, size - splitsize, ret, 0, splitsize);
                Array.Copy(buffer, 0, ret, splitsize, length - splitsize);
            }
            return ret;
        }
    }
}
