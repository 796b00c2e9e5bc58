using System.Text;

namespace GenieTake.Tests.Mac;

/// <summary>
/// Video files as the native stand-in reads and writes them: uncompressed YUV4MPEG2, 4:2:0.
/// </summary>
internal sealed class Y4m
{
    private Y4m(int width, int height, double fps, List<byte[]> frames) =>
        (Width, Height, Fps, Frames) = (width, height, fps, frames);

    public int Width { get; }
    public int Height { get; }
    public double Fps { get; }

    /// <summary>Each frame's planes: Y, then U, then V.</summary>
    public List<byte[]> Frames { get; }

    public byte Luma(int frame, int x, int y) => Frames[frame][y * Width + x];

    /// <summary>Writes frames whose luma is <paramref name="luma"/>(frame, x, y), with neutral colour.</summary>
    public static void Write(string path, int width, int height, int fps, int frames, Func<int, int, int, byte> luma)
    {
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{width} H{height} F{fps}:1 Ip A1:1 C420jpeg\n"));
        var chroma = new byte[2 * ((width + 1) / 2) * ((height + 1) / 2)];
        Array.Fill(chroma, (byte)128);
        var plane = new byte[width * height];
        for (var f = 0; f < frames; f++)
        {
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    plane[y * width + x] = luma(f, x, y);
            file.Write("FRAME\n"u8);
            file.Write(plane);
            file.Write(chroma);
        }
    }

    public static Y4m Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var end = Array.IndexOf(bytes, (byte)'\n');
        var header = Encoding.ASCII.GetString(bytes, 0, end).Split(' ');
        Assert.Equal("YUV4MPEG2", header[0]);
        int width = 0, height = 0;
        double fps = 0;
        foreach (var token in header.Skip(1))
        {
            if (token[0] == 'W') width = int.Parse(token[1..]);
            if (token[0] == 'H') height = int.Parse(token[1..]);
            if (token[0] == 'F') fps = double.Parse(token[1..].Split(':')[0]) / double.Parse(token[1..].Split(':')[1]);
        }
        var size = width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2);
        var frames = new List<byte[]>();
        for (var at = end + 1; at + 6 + size <= bytes.Length;)
        {
            var line = Array.IndexOf(bytes, (byte)'\n', at);
            frames.Add(bytes[(line + 1)..(line + 1 + size)]);
            at = line + 1 + size;
        }
        return new Y4m(width, height, fps, frames);
    }
}
