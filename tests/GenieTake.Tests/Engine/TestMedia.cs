using System.Text;
using GenieTake.Stubs;
using Proto = GenieTake.Stubs.Models.Proto;

namespace GenieTake.Tests.Engine;

/// <summary>Small files the engine tests feed the program: an ONNX model, a Clip file.</summary>
internal static class TestMedia
{
    /// <summary>
    /// A stand-in for the background model with the names and shapes OnnxSegmenter binds: input
    /// [1,3,160,256], output [1,1,160,256], which says "person" (1) everywhere.
    /// A ModelProto encoded by hand (IR 7, opset 13): ReduceMean over the channels, times 0, plus 1.
    /// </summary>
    public static byte[] EveryoneIsThePerson()
    {
        var graph = new Proto()
            .Bytes(1, Node("ReduceMean", ["input", "mean"], new Proto().String(1, "axes").Varint(8, 1).Varint(20, 7).ToArray(),
                new Proto().String(1, "keepdims").Varint(3, 1).Varint(20, 2).ToArray()))
            .Bytes(1, Node("Mul", ["mean", "zero", "nothing"]))
            .Bytes(1, Node("Add", ["nothing", "one", "output"]))
            .String(2, "everyone-is-the-person")
            .Bytes(5, Scalar("zero", 0f))
            .Bytes(5, Scalar("one", 1f))
            .Bytes(11, Models.Value("input", 1, 3, 160, 256))
            .Bytes(12, Models.Value("output", 1, 1, 160, 256));
        return new Proto().Varint(1, 7).Bytes(7, graph.ToArray()).Bytes(8, new Proto().String(1, "").Varint(2, 13).ToArray()).ToArray();

        // NodeProto: inputs (1) then the output (2), name 3, op 4, attributes 5.
        static byte[] Node(string op, string[] names, params byte[][] attributes)
        {
            var node = new Proto();
            foreach (var input in names[..^1]) node.String(1, input);
            node.String(2, names[^1]).String(3, op + "_" + names[^1]).String(4, op);
            foreach (var attribute in attributes) node.Bytes(5, attribute);
            return node.ToArray();
        }

        // TensorProto: data_type 2 (FLOAT 1), name 8, raw_data 9.
        static byte[] Scalar(string name, float value) =>
            new Proto().Varint(2, 1).String(8, name).Bytes(9, BitConverter.GetBytes(value)).ToArray();
    }

    /// <summary>A small uncompressed Clip file (YUV4MPEG2, 4:2:0) of flat frames of one luma.</summary>
    public static void WriteClip(string path, int frames, byte luma, int width = 64, int height = 36)
    {
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{width} H{height} F30:1 Ip A1:1 C420jpeg\n"));
        var picture = new byte[width * height * 3 / 2];
        picture.AsSpan(0, width * height).Fill(luma);
        picture.AsSpan(width * height).Fill(128);
        for (var i = 0; i < frames; i++)
        {
            file.Write("FRAME\n"u8);
            file.Write(picture);
        }
    }
}
