// Stands in for the product's video frame grabber, which is not part of this repo. Decoding video is not rebuilt here:
// this returns a small valid PNG (a solid grey 16:9 picture, at most 16 pixels wide) so the first-frame job can run.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using TELTATRO.VideoProducerContext.Core.Media;

namespace Stubs;

/// <summary>Gives a small solid PNG for any video file that exists; it does not decode the video.</summary>
public sealed class StandInFrameGrabber : IVideoFrameGrabber
{
    public Task<byte[]> FirstFramePNG(string fullPath, int longestSide, CancellationToken token = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(longestSide);
        token.ThrowIfCancellationRequested();
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"{fullPath} does not exist.", fullPath);

        int width = Math.Min(longestSide, 16);
        return Task.FromResult(SolidPNG(width, Math.Max(1, width * 9 / 16), 0x80, 0x80, 0x80));
    }

    /// <summary>An 8-bit RGB PNG of one colour: signature, IHDR, IDAT (zlib), IEND.</summary>
    public static byte[] SolidPNG(int width, int height, byte red, byte green, byte blue)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth; colour type 2 (RGB) next, then compression, filter, interlace 0
        header[9] = 2;

        // Each row is a filter byte (0, none) followed by the row's pixels.
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                for (int x = 0; x < width; x++)
                    zlib.Write([red, green, blue]);
            }
        }

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typeAndData = [.. Encoding.ASCII.GetBytes(type), .. data];
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeAndData);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeAndData));
        png.Write(number);
    }

    /// <summary>The CRC-32 PNG uses (polynomial 0xEDB88320), bit by bit.</summary>
    private static uint Crc32(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte value in bytes)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
