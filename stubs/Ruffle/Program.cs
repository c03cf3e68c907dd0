// STAND-IN for the Ruffle exporter, which can't be had from the registries here: a plain renderer,
// not Ruffle. It reads the SWF's header and tags and writes one PNG a frame (0.png, 1.png, ...),
// the stage's size, filled with the SetBackgroundColor colour (white when there is none).
// Usage: exporter --frames N file.swf output-folder
using System.Buffers.Binary;
using System.IO.Compression;
using RentaVo.Core.Conversion;

if (args.Length != 4 || args[0] != "--frames" || !int.TryParse(args[1], out int frames))
{
    Console.Error.WriteLine("usage: exporter --frames N file.swf output-folder");
    return 2;
}
try
{
    SwfHeader swf = SwfHeader.Read(args[2]);
    byte[] colour = { 255, 255, 255 };
    for (int offset = swf.TagStart; offset + 2 <= swf.Data.Length;)
    {
        int header = swf.Data[offset] | (swf.Data[offset + 1] << 8);
        int code = header >> 6, length = header & 0x3F;
        offset += 2;
        if (length == 0x3F)
        {
            length = BinaryPrimitives.ReadInt32LittleEndian(swf.Data.AsSpan(offset));
            offset += 4;
        }
        if (code == 0) break;
        // SetBackgroundColor: red, green, blue.
        if (code == 9) colour = swf.Data[offset..(offset + 3)];
        offset += length;
    }

    byte[] image = Png(swf.Width, swf.Height, colour);
    Directory.CreateDirectory(args[3]);
    for (int frame = 0; frame < frames; frame++)
        File.WriteAllBytes(Path.Combine(args[3], frame + ".png"), image);
    return 0;
}
catch (Exception ex) when (ex is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static byte[] Png(int width, int height, byte[] colour)
{
    var rows = new MemoryStream();
    using (var zlib = new ZLibStream(rows, CompressionLevel.Fastest, true))
    {
        var row = new byte[1 + width * 3];
        for (int x = 0; x < width; x++) colour.CopyTo(row, 1 + x * 3);
        for (int y = 0; y < height; y++) zlib.Write(row);
    }
    var png = new MemoryStream();
    png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
    var header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8; // bits a sample
    header[9] = 2; // RGB
    Chunk(png, "IHDR", header);
    Chunk(png, "IDAT", rows.ToArray());
    Chunk(png, "IEND", Array.Empty<byte>());
    return png.ToArray();
}

static void Chunk(Stream png, string type, byte[] data)
{
    var bytes = new byte[12 + data.Length];
    BinaryPrimitives.WriteInt32BigEndian(bytes, data.Length);
    System.Text.Encoding.ASCII.GetBytes(type).CopyTo(bytes, 4);
    data.CopyTo(bytes, 8);
    uint crc = 0xFFFFFFFF;
    foreach (byte b in bytes.AsSpan(4, 4 + data.Length))
    {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
    }
    BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8 + data.Length), ~crc);
    png.Write(bytes);
}
