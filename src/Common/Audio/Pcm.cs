/*
 * Reads and rewrites WAV byte arrays. ParseWavHeader walks the RIFF chunk list to report rate,
 * channels, bit depth and duration. TruncateWav walks the same chunks, folds multi-channel, float
 * or non-16-bit audio to 16-bit mono through the two Normalize helpers, and writes a new 44-byte
 * header ahead of the shortened data. ConvertToTransmitterPcm takes its format from
 * ParseWavHeader, then resamples the bytes after offset 44 into headerless 16-bit mono. Only
 * integer PCM of 8, 16, 24 or 32 bits and float of 32 or 64 bits pass the format checks.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartSearch.Plugin.Common.Audio
{
    public class Pcm
    {
        /// <summary>
        /// Parses the RIFF/WAVE header of WAV data. All outputs are zero when the data is not supported PCM or float audio.
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="rate">rate</param>
        /// <param name="channels">channels</param>
        /// <param name="bits">bits</param>
        /// <param name="durationMs">duration ms</param>
        public static void ParseWavHeader(byte[] data, out int rate, out int channels, out int bits, out int durationMs)
        {
            // Zeroing first means every early return reports the input as unsupported.
            rate = channels = bits = durationMs = 0;

            // 44 bytes is the size of the smallest header: the RIFF header, a 16-byte fmt chunk
            // and a data chunk header.
            if (data is null || data.Length < 44) return;

            if (data[0] != (byte)'R' || data[1] != (byte)'I' || data[2] != (byte)'F' || data[3] != (byte)'F') return;

            // Bytes 4 to 7 hold the RIFF size, which is not checked.
            if (data[8] != (byte)'W' || data[9] != (byte)'A' || data[10] != (byte)'V' || data[11] != (byte)'E') return;

            var pos = 12;
            var fmtDataOffset = -1;
            var fmtChunkSize = 0;
            var dataSize = -1;

            var wFormatTag = (short)0;
            var nChannels = (short)0;
            var nSamplesPerSec = 0;
            var nAvgBytesPerSec = 0;
            var wBitsPerSample = (short)0;

            // Each chunk starts with a 4-byte ASCII id and a 4-byte size, followed by that many
            // bytes of payload.
            while (pos + 8 <= data.Length)
            {
                var chunkId = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                var chunkSize = BitConverter.ToInt32(data, pos + 4);
                var chunkData = pos + 8;

                // A size above int.MaxValue reads as negative and stops the walk.
                if (chunkSize < 0) break;

                // The 16-byte bound check keeps every fmt field read below inside the array; a
                // shorter fmt chunk is skipped like an unknown chunk.
                if (chunkId == "fmt " && chunkData + 16 <= data.Length)
                {
                    fmtDataOffset = chunkData;
                    fmtChunkSize = chunkSize;
                    wFormatTag = BitConverter.ToInt16(data, chunkData);
                    nChannels = BitConverter.ToInt16(data, chunkData + 2);
                    nSamplesPerSec = BitConverter.ToInt32(data, chunkData + 4);
                    nAvgBytesPerSec = BitConverter.ToInt32(data, chunkData + 8);
                    wBitsPerSample = BitConverter.ToInt16(data, chunkData + 14);
                }
                else if (chunkId == "data")
                {
                    dataSize = chunkSize;
                    // The walk stops at the data chunk, so a fmt chunk placed after it is never
                    // read and the header is rejected.
                    break;
                }

                // Odd-sized chunks carry one pad byte, so size 5 at payload offset 20 gives the
                // next chunk at 26. The long type keeps a large size from wrapping.
                var nextPos = (long)chunkData + chunkSize + (chunkSize & 1);
                if (nextPos > data.Length) break;
                pos = (int)nextPos;
            }

            // Both a fmt and a data chunk with positive fields are required.
            if (nAvgBytesPerSec <= 0 || dataSize <= 0 || nChannels <= 0 || nSamplesPerSec <= 0 || wBitsPerSample <= 0 || fmtDataOffset < 0)
                return;

            // A 0xFFFE tag with a fmt chunk of at least 40 bytes is replaced by the two bytes at
            // fmt offset 24, which are then tested as 1 or 3 below.
            if (wFormatTag == unchecked((short)0xFFFE) && fmtChunkSize >= 40 && fmtDataOffset + 26 <= data.Length)
                wFormatTag = BitConverter.ToInt16(data, fmtDataOffset + 24);

            var isPcm = wFormatTag == 0x0001 && (wBitsPerSample == 8 || wBitsPerSample == 16 || wBitsPerSample == 24 || wBitsPerSample == 32);
            var isFloat = wFormatTag == 0x0003 && (wBitsPerSample == 32 || wBitsPerSample == 64);

            if (!isPcm && !isFloat) return;

            rate = nSamplesPerSec;
            channels = nChannels;
            bits = wBitsPerSample;
            // For 16-bit mono at 44100 Hz the byte rate is 88200, so 176400 data bytes give 2000
            // ms.
            durationMs = (int)(dataSize * 1000L / nAvgBytesPerSec);
        }

        /// <summary>
        /// Converts a WAV file to 16-bit mono PCM and truncates it to at most <paramref name="maxDurationMs"/> of audio, writing a canonical 44-byte header.
        /// Unsupported or invalid input is returned unchanged.
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="maxDurationMs">max duration ms</param>
        public static byte[] TruncateWav(byte[] data, int maxDurationMs)
        {
            // Every rejection returns the same array that was passed in, not a copy.
            if (data is null || data.Length < 44 || maxDurationMs <= 0) return data;

            if (data[0] != (byte)'R' || data[1] != (byte)'I' || data[2] != (byte)'F' || data[3] != (byte)'F') return data;

            if (data[8] != (byte)'W' || data[9] != (byte)'A' || data[10] != (byte)'V' || data[11] != (byte)'E') return data;

            var pos = 12;
            var fmtDataOffset = -1;
            var fmtChunkSize = 0;
            var dataOffset = -1;
            var dataLength = 0;
            var nChannels = (short)0;
            var nSamplesPerSec = 0;
            var nAvgBytesPerSec = 0;
            var nBlockAlign = (short)0;
            var wBitsPerSample = (short)0;
            var audioFormat = (short)0;

            while (pos + 8 <= data.Length)
            {
                var chunkId = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                var chunkSize = BitConverter.ToInt32(data, pos + 4);
                var chunkData = pos + 8;

                if (chunkSize < 0) break;

                if (chunkId == "fmt " && chunkData + 16 <= data.Length)
                {
                    fmtDataOffset = chunkData;
                    fmtChunkSize = chunkSize;
                    audioFormat = BitConverter.ToInt16(data, chunkData);
                    nChannels = BitConverter.ToInt16(data, chunkData + 2);
                    nSamplesPerSec = BitConverter.ToInt32(data, chunkData + 4);
                    nAvgBytesPerSec = BitConverter.ToInt32(data, chunkData + 8);
                    nBlockAlign = BitConverter.ToInt16(data, chunkData + 12);
                    wBitsPerSample = BitConverter.ToInt16(data, chunkData + 14);
                }
                else if (chunkId == "data")
                {
                    dataOffset = chunkData;
                    // Clips the declared size to the bytes actually present, so a truncated file
                    // still converts.
                    dataLength = Math.Min(chunkSize, data.Length - chunkData);
                    break; // data is always the last recognised subchunk we need
                }

                var nextPos = (long)chunkData + chunkSize + (chunkSize & 1);
                if (nextPos > data.Length) break;
                pos = (int)nextPos;
            }

            // A positive block align is required here because it sizes the frames below.
            if (nAvgBytesPerSec <= 0 || dataOffset < 0 || nChannels <= 0 || nSamplesPerSec <= 0 || wBitsPerSample <= 0 || nBlockAlign <= 0) return data;

            if (audioFormat == unchecked((short)0xFFFE) && fmtChunkSize >= 40 && fmtDataOffset + 26 <= data.Length)
                audioFormat = BitConverter.ToInt16(data, fmtDataOffset + 24);

            var isPcm = audioFormat == 0x0001 && (wBitsPerSample == 8 || wBitsPerSample == 16 || wBitsPerSample == 24 || wBitsPerSample == 32);
            var isFloat = audioFormat == 0x0003 && (wBitsPerSample == 32 || wBitsPerSample == 64);

            if (!isPcm && !isFloat) return data;

            // The output is always 16-bit mono, so the byte rate is two bytes per sample: 16000 Hz
            // gives 32000.
            var monoBytesPerSec = nSamplesPerSec * 2;

            // Normalise to mono when there are multiple channels and/or bits that aren't 16
            if (nChannels > 1 || wBitsPerSample != 16 || isFloat)
            {
                var frameBytes = nChannels * (wBitsPerSample / 8);
                // Stereo 16-bit gives 4-byte frames, so 1001 data bytes make 250 frames and the
                // trailing byte is dropped.
                var frameCount = dataLength / Math.Max((int)nBlockAlign, frameBytes);
                var normalized = new byte[frameCount * 2];
                if (isFloat)
                    NormalizeFloatPcmToMono16(data, dataOffset, frameCount, nChannels, wBitsPerSample, normalized);
                else
                    NormalizePcmToMono16(data, dataOffset, frameCount, nChannels, wBitsPerSample, normalized);
                // From here the normalized buffer stands in for the audio, starting at offset 0.
                data = normalized;
                dataOffset = 0;
                dataLength = data.Length;
                nChannels = 1;
                wBitsPerSample = 16;
            }

            // Calculate how many data bytes correspond to the requested duration, rounded down to a whole sample.
            var maxDataBytes = (long)monoBytesPerSec * maxDurationMs / 1000;
            // 32000 bytes per second and 1501 ms give 48032 bytes, already even; an odd count
            // loses one byte so no sample is split.
            maxDataBytes -= maxDataBytes % 2;
            // Data shorter than the limit is kept whole.
            var truncatedLength = (int)Math.Min(dataLength, Math.Max(0L, maxDataBytes));

            // Build a new buffer: a canonical 16-bit mono PCM header, then the truncated data.
            var headerSize = 44;
            var result = new byte[headerSize + truncatedLength];

            // "RIFF" + updated file size
            result[0] = (byte)'R'; result[1] = (byte)'I'; result[2] = (byte)'F'; result[3] = (byte)'F';
            // The RIFF size counts everything after its own field: 36 header bytes plus the data.
            Buffer.BlockCopy(BitConverter.GetBytes(headerSize - 8 + truncatedLength), 0, result, 4, 4);
            // "WAVE"
            result[8] = (byte)'W'; result[9] = (byte)'A'; result[10] = (byte)'V'; result[11] = (byte)'E';
            // fmt  (always 16-byte PCM fmt so the 44-byte header is correct)
            result[12] = (byte)'f'; result[13] = (byte)'m'; result[14] = (byte)'t'; result[15] = (byte)' ';
            Buffer.BlockCopy(BitConverter.GetBytes(16), 0, result, 16, 4);           // fmt chunk size
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, result, 20, 2);    // PCM format
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, result, 22, 2);    // mono
            Buffer.BlockCopy(BitConverter.GetBytes(nSamplesPerSec), 0, result, 24, 4);
            // Both paths leave nChannels 1 and 16 bits, so this equals rate times 2, as
            // monoBytesPerSec does.
            var newBytesPerSec = nSamplesPerSec * nChannels * wBitsPerSample / 8;
            Buffer.BlockCopy(BitConverter.GetBytes(newBytesPerSec), 0, result, 28, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)(nChannels * wBitsPerSample / 8)), 0, result, 32, 2); // block align
            Buffer.BlockCopy(BitConverter.GetBytes((short)wBitsPerSample), 0, result, 34, 2);
            // data chunk
            result[36] = (byte)'d'; result[37] = (byte)'a'; result[38] = (byte)'t'; result[39] = (byte)'a';
            Buffer.BlockCopy(BitConverter.GetBytes(truncatedLength), 0, result, 40, 4);
            // PCM audio
            Buffer.BlockCopy(data, dataOffset, result, headerSize, truncatedLength);

            // The result always holds the canonical 44-byte header followed by at most
            // truncatedLength data bytes.
            return result;
        }

        private static void NormalizePcmToMono16(byte[] src, int srcOffset, int frameCount, int channels, 
            int bits, byte[] dst)
        {
            // Frames are read packed at channels times bytes per sample; the caller's frame count
            // keeps the last frame inside the data.
            var bytesPerSample = bits / 8;
            var frameBytes = channels * bytesPerSample;

            for (var f = 0; f < frameCount; f++)
            {
                var frameOff = srcOffset + f * frameBytes;
                short mono;

                if (bits == 8)
                {
                    var sum = 0;
                    for (var c = 0; c < channels; c++) sum += src[frameOff + c] - 128;
                    // 8-bit samples are unsigned around 128, so 200 becomes 72 and, shifted left
                    // by 8, gives 18432.
                    mono = (short)((sum / channels) << 8);
                }
                else if (bits == 16)
                {
                    var sum = 0;
                    for (var c = 0; c < channels; c++) sum += BitConverter.ToInt16(src, frameOff + c * 2);
                    // An average of 16-bit values cannot leave the short range; the clamp only
                    // guards the cast.
                    mono = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sum / channels));
                }
                else if (bits == 24)
                {
                    long sum = 0;
                    for (var c = 0; c < channels; c++)
                    {
                        var off = frameOff + c * 3;
                        var sample = src[off] | (src[off + 1] << 8) | (src[off + 2] << 16);
                        // The three little-endian bytes are sign-extended from bit 23: 00 00 80
                        // becomes -8388608, which shifts right by 8 to -32768.
                        if ((sample & 0x00800000) != 0) sample |= unchecked((int)0xFF000000);
                        sum += sample;
                    }
                    mono = (short)((int)(sum / channels) >> 8);
                }
                else // 32
                {
                    long sum = 0;
                    for (var c = 0; c < channels; c++) 
                    { 
                        sum += BitConverter.ToInt32(src, frameOff + c * 4);
                    }
                    // Keeps the top 16 bits of the 32-bit average.
                    mono = (short)((int)(sum / channels) >> 16);
                }

                // Writes the sample low byte first, as WAV data expects.
                dst[f * 2] = (byte)(mono & 0xFF);
                dst[f * 2 + 1] = (byte)((mono >> 8) & 0xFF);
            }
        }

        private static void NormalizeFloatPcmToMono16(byte[] src, int srcOffset, int frameCount, int channels, int bits, byte[] dst)
        {
            var bytesPerSample = bits / 8;
            var frameBytes = channels * bytesPerSample;

            for (var f = 0; f < frameCount; f++)
            {
                var frameOff = srcOffset + f * frameBytes;
                double sum = 0;
                if (bits == 32)
                {
                    for (var c = 0; c < channels; c++) sum += BitConverter.ToSingle(src, frameOff + c * 4);
                }
                else
                {
                    for (var c = 0; c < channels; c++) sum += BitConverter.ToDouble(src, frameOff + c * 8);
                }

                // Float samples span -1 to 1, so 0.5 times 32767 gives 16383.5, which Math.Round
                // (round half to even) makes 16384. Values outside the range are clamped on the
                // next line.
                var scaled = (int)Math.Round((sum / channels) * short.MaxValue);
                var clamped = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, scaled));
                dst[f * 2] = (byte)(clamped & 0xFF);
                dst[f * 2 + 1] = (byte)((clamped >> 8) & 0xFF);
            }
        }

        /// <summary>
        /// Converts WAV data into 16-bit mono PCM at <paramref name="targetSampleRate"/>, resampling with a cubic spline and averaging all channels.
        /// Returns an empty array when the input cannot be read.
        /// </summary>
        /// <param name="wavData">wav data</param>
        /// <param name="targetSampleRate">target sample rate</param>
        public static byte[] ConvertToTransmitterPcm(byte[] wavData, int targetSampleRate)
        {
            // A buffer of only a header has no samples to convert.
            if (wavData is null || wavData.Length <= 44) return [];

            // The duration output is not needed and is discarded.
            ParseWavHeader(wavData, out var sourceSampleRate, out var sourceChannels, out var sourceBitsPerSample, out _);

            if (sourceSampleRate <= 0 || sourceChannels <= 0 || sourceBitsPerSample <= 0 || targetSampleRate <= 0) return [];

            var bytesPerSample = sourceBitsPerSample / 8;
            // The samples are taken as everything after byte 44, the layout TruncateWav writes.
            var rawData = new byte[wavData.Length - 44];
            Array.Copy(wavData, 44, rawData, 0, rawData.Length);

            // Counts frames: 88200 bytes of 16-bit stereo give 22050.
            var srcSampleCount = rawData.Length / (sourceChannels * bytesPerSample);

            // Clamps the index into range, so the spline's outer points repeat the first or last
            // sample at the edges. Two-byte samples are read as int16; any other width is read one
            // byte per sample as unsigned 8-bit around 128, scaled by 256.
            double ReadSample(int idx, int db)
            {
                idx = Math.Max(0, Math.Min(idx, srcSampleCount - 1));
                return bytesPerSample == 2
                    ? BitConverter.ToInt16(rawData, (idx * sourceChannels + db) * 2)
                    : (rawData[idx * sourceChannels + db] - 128) * 256.0;
            }

            // 44100 source frames at 44100 Hz resampled to 16000 Hz give 16000 output samples.
            var dstSampleCount = (int)((long)srcSampleCount * targetSampleRate / sourceSampleRate);
            var dstData = new byte[dstSampleCount * 2];

            for (var i = 0; i < dstSampleCount; i++)
            {
                // At those rates output sample 1 maps to source position 2.75625, so srcIdx is 2
                // and frac is 0.75625.
                var srcPos = i * (double)sourceSampleRate / targetSampleRate;
                var srcIdx = (int)srcPos;
                var frac = srcPos - srcIdx;

                // Resample + De-interleave; Average all channels into mono
                var monoSum = 0.0;
                for (var ch = 0; ch < sourceChannels; ch++)
                {
                    // The four neighbours around srcPos feed the spline; at frac 0 the result
                    // equals p1.
                    var p0 = ReadSample(srcIdx - 1, ch);
                    var p1 = ReadSample(srcIdx, ch);
                    var p2 = ReadSample(srcIdx + 1, ch);
                    var p3 = ReadSample(srcIdx + 2, ch);
                    // Catmull-Rom cubic spline
                    var a = -0.5 * p0 + 1.5 * p1 - 1.5 * p2 + 0.5 * p3;
                    var b = p0 - 2.5 * p1 + 2.0 * p2 - 0.5 * p3;
                    var c = -0.5 * p0 + 0.5 * p2;
                    var d = p1;
                    // Evaluates the cubic in Horner form.
                    monoSum += ((a * frac + b) * frac + c) * frac + d;
                }
                // Averages the channels into one mono value.
                monoSum /= sourceChannels;

                // Rounds and clamps to the short range before writing the sample low byte first.
                var sample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(monoSum)));
                var outIdx = i * 2;
                dstData[outIdx] = (byte)(sample & 0xFF);
                dstData[outIdx + 1] = (byte)((sample >> 8) & 0xFF);
            }

            return dstData;
        }
    }
}
