using System.IO.Compression;

namespace RentaVo.Core.Conversion;

/// <summary>
/// The stage size, frame rate and frame count from an SWF file's header: FWS, or CWS whose body
/// is zlib. Data holds the whole file uncompressed and TagStart the offset of its first tag.
/// </summary>
internal sealed class SwfHeader
{
    public int Width { get; private init; }
    public int Height { get; private init; }
    public double FrameRate { get; private init; }
    public int FrameCount { get; private init; }
    public byte[] Data { get; private init; } = Array.Empty<byte>();
    public int TagStart { get; private init; }

    public static SwfHeader Read(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 8 || file[1] != 'W' || file[2] != 'S' || (file[0] != 'F' && file[0] != 'C'))
            throw new InvalidDataException(Path.GetFileName(path) + " is not an SWF file that RentaVo can read.");
        byte[] data = file;
        if (file[0] == 'C')
        {
            using var body = new ZLibStream(new MemoryStream(file, 8, file.Length - 8), CompressionMode.Decompress);
            using var whole = new MemoryStream();
            whole.Write(file, 0, 8);
            body.CopyTo(whole);
            data = whole.ToArray();
        }

        // The stage rectangle: a 5-bit field size, then xmin, xmax, ymin and ymax in twips.
        int bits = data[8] >> 3;
        long Field(int index)
        {
            long value = 0;
            for (int i = 0; i < bits; i++)
            {
                int position = 5 + index * bits + i;
                value = (value << 1) | (uint)((data[8 + position / 8] >> (7 - position % 8)) & 1);
            }
            // The fields are signed.
            return bits > 0 && (value >> (bits - 1)) != 0 ? value - (1L << bits) : value;
        }
        int offset = 8 + (5 + 4 * bits + 7) / 8;
        return new SwfHeader
        {
            Width = (int)((Field(1) - Field(0)) / 20),
            Height = (int)((Field(3) - Field(2)) / 20),
            // The frame rate is 8.8 fixed point, stored little-endian.
            FrameRate = data[offset + 1] + data[offset] / 256.0,
            FrameCount = data[offset + 2] | (data[offset + 3] << 8),
            Data = data,
            TagStart = offset + 4
        };
    }
}
