/*
 * Writes JPEG frames into a single-stream MJPEG AVI file. The first WriteFrame call fixes the
 * frame size and emits a fixed-layout header whose size and count fields are zero placeholders.
 * Each frame is then appended as a '00dc' chunk, and its position and length are kept in _index.
 * Complete appends the idx1 index from that list and seeks back to patch the header fields at the
 * Off* positions, so all frames must be written before it. An I/O error while writing a frame sets
 * IsBroken, and later frames are skipped.
 */
using BRINOTRO.TrayTool.Plugins.CubitBar;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording
{
    internal sealed class MjpegAviWriter : IDisposable
    {
        /// <summary>
        /// Packs four ASCII characters little-endian, so writing the uint with BinaryWriter puts
        /// the characters on disk in their written order; e.g. "RIFF" becomes the bytes R, I, F, F.
        /// </summary>
        private static uint Fcc(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

        static readonly uint RIFF = Fcc("RIFF");
        static readonly uint AVI_ = Fcc("AVI ");
        static readonly uint LIST = Fcc("LIST");
        static readonly uint hdrl = Fcc("hdrl");
        static readonly uint avih = Fcc("avih");
        static readonly uint strl = Fcc("strl");
        static readonly uint strh = Fcc("strh");
        static readonly uint strf = Fcc("strf");
        static readonly uint movi = Fcc("movi");
        static readonly uint c00dc = Fcc("00dc");
        static readonly uint idx1 = Fcc("idx1");

        const uint AVIF_HASINDEX = 0x00000010;
        const uint vids = 0x73646976;
        const uint MJPG = 0x4750_4A4D;
        const uint AVIIF_KEYFRAME = 0x00000010;

        /// <summary>
        /// Absolute byte positions in the header laid out by WriteStaticHeader: the RIFF header
        /// takes 12 bytes and the hdrl LIST 200, ending at 212, where the movi LIST starts with its
        /// size at 216, the 'movi' code at 220 and the first frame at 224; any change to that
        /// layout must move these.
        /// </summary>
        const long OffRiffSize = 4L;
        const long OffAvihWidth = 64L;
        const long OffAvihHeight = 68L;
        const long OffAvihFrames = 48L;
        const long OffStrhLength = 140L;
        const long OffMoviListStart = 212L;
        const long OffMoviBase = 220L;
        const long OffMoviSize = 216L;
        const long OffMoviDataStart = 224L;

        private readonly FileStream _fs;
        private readonly BinaryWriter _bw;
        private readonly int _fps;
        private int _width;
        private int _height;
        private bool _headerWritten;
        private bool _completed;
        private bool _disposed;

        public int FrameCount { get; private set; }
        public long FileSizeBytes => _fs.Length;
        public string FilePath { get; }

        /// <summary>
        /// 为 true 时表示写入已遇到不可恢复错误（如磁盘满），
        /// 调用方应停止继续写入。
        /// </summary>
        public bool IsBroken { get; private set; }

        /// <summary>
        /// One entry per written frame: the absolute position of its chunk header and its unpadded
        /// JPEG length, later turned into idx1 entries.
        /// </summary>
        private readonly List<(long Offset, uint Size)> _index = new(4096);

        public MjpegAviWriter(string filePath, int fps)
        {
            FilePath = filePath;
            // Clamping keeps the divisor in 1_000_000 / _fps above zero; e.g. fps 20 gives 50000
            // microseconds per frame, and fps 0 becomes 1.
            _fps = Math.Clamp(fps, 1, 120);
            var dir = Path.GetDirectoryName(filePath)!;
            Directory.CreateDirectory(dir);
            // Any existing file at the path is truncated; Complete later seeks back into this
            // stream to patch header fields.
            _fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 131072);
            _bw = new BinaryWriter(_fs, System.Text.Encoding.ASCII, leaveOpen: true);
        }

        public void WriteFrame(int width, int height, byte[] jpegData)
        {
            if (_disposed || _completed) return;
            if (IsBroken) return;
            if (jpegData.Length == 0) return;

            try
            {
                // Width and height come from the first frame only, because the header is written
                // once.
                if (!_headerWritten)
                {
                    _width = width;
                    _height = height;
                    WriteStaticHeader();
                    _headerWritten = true;
                }

                long frameOffset = _fs.Position;
                _bw.Write(c00dc);
                _bw.Write((uint)jpegData.Length);
                _bw.Write(jpegData);
                // RIFF chunks are word aligned, so an odd length gets one pad byte that is not
                // counted in the chunk size or the index; e.g. 1001 bytes of JPEG take 8 + 1001 +
                // 1 = 1010 bytes.
                if (jpegData.Length % 2 != 0)
                    _bw.Write((byte)0);

                _index.Add((frameOffset, (uint)jpegData.Length));
                FrameCount++;
            }
            catch (IOException ex)
            {
                // 磁盘满或磁盘错误：标记为损坏，由上层停止写入
                IsBroken = true;
                CubitBarLogger.Recording.Error($"AVI 写入失败（磁盘 I/O 错误），后续帧将被跳过: {ex.Message}");
            }
        }

        public void Complete()
        {
            if (_disposed || _completed) return;
            _completed = true;

            // Without a written header or any counted frame there is nothing to index, so only
            // pending bytes are flushed.
            if (!_headerWritten || FrameCount == 0)
            {
                _bw.Flush();
                return;
            }

            long idx1Start = _fs.Position;
            WriteIdx1();

            long fileEnd = _fs.Position;

            Seek(OffRiffSize);
            // The RIFF size excludes the 8 bytes of the 'RIFF' code and the size field itself.
            _bw.Write((uint)(fileEnd - 8L));

            // The movi size covers the 4-byte 'movi' code plus all frame chunks; e.g. idx1
            // starting at 10224 gives 10224 - 224 + 4 = 10004.
            uint moviListSize = (uint)(idx1Start - OffMoviDataStart + 4);
            Seek(OffMoviSize);
            _bw.Write(moviListSize);

            Seek(OffAvihFrames);
            _bw.Write((uint)FrameCount);

            Seek(OffStrhLength);
            _bw.Write((uint)FrameCount);

            // Moves back to the end so the stream position matches the file end after patching.
            _fs.Seek(0, SeekOrigin.End);
            _bw.Flush();

            CubitBarLogger.Recording.Info(
                $"录制文件完成 — {FrameCount} 帧 / {fileEnd / 1024.0 / 1024.0:F1} MB / {_width}×{_height} @ {_fps}fps → {FilePath}");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!_completed) Complete();
            // Both are disposed because the BinaryWriter was opened with leaveOpen and does not
            // close the stream.
            _bw.Dispose();
            _fs.Dispose();
        }

        private void WriteStaticHeader()
        {
            _bw.Write(RIFF);
            // Zero placeholder for the RIFF size, patched by Complete along with the frame totals
            // and the movi size.
            _bw.Write(0u);
            _bw.Write(AVI_);

            _bw.Write(LIST);
            // 192 is the hdrl payload: the 'hdrl' code, the 64-byte avih chunk and the 124-byte
            // strl list.
            _bw.Write(192u);
            _bw.Write(hdrl);

            _bw.Write(avih);
            _bw.Write(56u);
            // Microseconds per frame, then a maximum data rate estimated from uncompressed 24-bit
            // frames; e.g. 1920×1080 at 20 fps gives 124416000.
            _bw.Write((uint)(1_000_000 / _fps));
            _bw.Write((uint)(_width * _height * 3 * _fps));
            _bw.Write(0u);
            _bw.Write(AVIF_HASINDEX);
            _bw.Write(0u);
            _bw.Write(0u);
            _bw.Write(1u);
            _bw.Write((uint)(_width * _height * 3));
            _bw.Write((uint)_width);
            _bw.Write((uint)_height);
            _bw.Write(0u); _bw.Write(0u); _bw.Write(0u); _bw.Write(0u);

            _bw.Write(LIST);
            // 116 covers 'strl', the 64-byte strh chunk and the 48-byte strf chunk.
            _bw.Write(116u);
            _bw.Write(strl);

            _bw.Write(strh);
            _bw.Write(56u);
            _bw.Write(vids);
            _bw.Write(MJPG);
            _bw.Write(0u);
            _bw.Write((ushort)0);
            _bw.Write((ushort)0);
            _bw.Write(0u);
            // Scale 1 and rate _fps together give _fps frames per second.
            _bw.Write(1u);
            _bw.Write((uint)_fps);
            _bw.Write(0u);
            _bw.Write(0u);
            _bw.Write((uint)(_width * _height * 3));
            _bw.Write(0u);
            _bw.Write(0u);
            _bw.Write((short)0);
            _bw.Write((short)0);
            _bw.Write((short)_width);
            _bw.Write((short)_height);

            _bw.Write(strf);
            _bw.Write(40u);
            // BITMAPINFOHEADER: its own size 40, the dimensions, one plane, 24 bits per pixel, the
            // MJPG compression code and an uncompressed image size.
            _bw.Write(40);
            _bw.Write(_width);
            _bw.Write(_height);
            _bw.Write((ushort)1);
            _bw.Write((ushort)24);
            _bw.Write(MJPG);
            _bw.Write((uint)(_width * _height * 3));
            _bw.Write(0); _bw.Write(0); _bw.Write(0u); _bw.Write(0u);

            _bw.Write(LIST);
            // Size 4 counts only the 'movi' code until Complete rewrites it at OffMoviSize.
            _bw.Write(4u);
            _bw.Write(movi);
        }

        private void WriteIdx1()
        {
            // Each idx1 entry is four uints, 16 bytes; every frame is flagged as a keyframe
            // because each JPEG decodes on its own.
            uint idxSize = (uint)(_index.Count * 16);
            _bw.Write(idx1);
            _bw.Write(idxSize);

            foreach (var (offset, size) in _index)
            {
                _bw.Write(c00dc);
                _bw.Write(AVIIF_KEYFRAME);
                // Offsets are relative to the 'movi' code at 220, so the first frame at 224 is
                // stored as 4.
                _bw.Write((uint)(offset - OffMoviBase));
                _bw.Write(size);
            }
        }

        private void Seek(long offset)
        {
            _fs.Seek(offset, SeekOrigin.Begin);
        }
    }
}
