using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using dbmng;

namespace mediaLib
{
    /// <summary>
    /// Reads the sync-sample table (moov/trak/mdia/minf/stbl/stss) of an MP4 file.
    /// </summary>
    public class Mp4STSSExtract
    {
        LoggerMod _logger;

        public Mp4STSSExtract(LoggerMod logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// stss holds 1-based sample numbers; they are returned as 0-based frame indices, without
        /// frame 0, which is the start of the stream and no scene change.
        /// </summary>
        public List<uint> GetKeyframesFromSTSS(string mp4Filename)
        {
            List<uint> keyframes = new List<uint>();
            byte[] data = File.ReadAllBytes(mp4Filename);
            string[] path = { "moov", "trak", "mdia", "minf", "stbl", "stss" };
            if (!FindStss(data, 0, data.Length, path, 0, keyframes))
            {
                _logger.LogMessage(LoggerMod.Level.Warning, "no stss box found in " + mp4Filename);
            }
            return keyframes;
        }

        private bool FindStss(byte[] data, long start, long end, string[] path, int depth, List<uint> keyframes)
        {
            long pos = start;
            while (pos + 8 <= end)
            {
                long size = ReadUInt32(data, pos);
                string type = Encoding.ASCII.GetString(data, (int)pos + 4, 4);
                long headerSize = 8;
                if (size == 1)
                {
                    size = (long)(((ulong)ReadUInt32(data, pos + 8) << 32) | ReadUInt32(data, pos + 12));
                    headerSize = 16;
                }
                else if (size == 0)
                {
                    size = end - pos;
                }
                if (size < headerSize || pos + size > end) return false;

                if (type == path[depth])
                {
                    if (depth == path.Length - 1)
                    {
                        // full box: version and flags, entry count, then the sample numbers
                        long entries = ReadUInt32(data, pos + headerSize + 4);
                        for (long i = 0; i < entries; i++)
                        {
                            uint sample = ReadUInt32(data, pos + headerSize + 8 + 4 * i);
                            if (sample > 1) keyframes.Add(sample - 1);
                        }
                        return true;
                    }
                    // the audio trak has no stss, so the search goes on with the next trak
                    if (FindStss(data, pos + headerSize, pos + size, path, depth + 1, keyframes)) return true;
                }
                pos += size;
            }
            return false;
        }

        private static uint ReadUInt32(byte[] data, long pos)
        {
            return (uint)(data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3]);
        }
    }
}
