// Makes the stand-in AI models the add-on server hands out, and the add-on manifest (addons.json) that lists them:
// tiny ONNX models (a ModelProto encoded by hand, a few hundred bytes each) with the input and output names and
// shapes the program's loaders bind. Nothing is downloaded. Run: `dotnet run --project stubs/Servers -- models`.
//   ai/1/modnet.onnx                  OnnxSegmenter:  [1,3,160,256] -> ReduceMean(channels) -> Sigmoid -> [1,1,160,256]
//   face/1/scrfd_2.5g.onnx            OnnxFaceSensor: [1,3,320,320] -> 9 outputs, scores [n,1], boxes [n,4], five
//                                     points [n,10] for n = 3200, 800, 200 (strides 8, 16, 32), all 0: no face found
//   face/1/liveportrait/landmark.onnx OnnxFaceSensor: [1,3,224,224] -> Sigmoid(mean) -> [1,406]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GenieTake.Stubs;

public static class Models
{
    /// <summary>The version folder every stand-in add-on is filed under.</summary>
    public const string Version = "1";

    /// <summary>The add-ons the program loads by id, with their files (path in the add-on, contents).</summary>
    public static IReadOnlyList<(string Id, string Name, (string Path, byte[] Bytes)[] Files)> AddOns { get; } =
    [
        ("ai", "Background AI", [("modnet.onnx", Segmenter())]),
        ("face", "Face tracking", [("scrfd_2.5g.onnx", FaceDetector()), ("liveportrait/landmark.onnx", Landmarks())]),
    ];

    /// <summary>MODNet's place: one input [1,3,160,256], one output [1,1,160,256] (OnnxSegmenter).</summary>
    public static byte[] Segmenter() => Model("modnet-stand-in",
        [Node("ReduceMean", ["input"], ["mean"], Ints("axes", 1), Int("keepdims", 1)),
         Node("Sigmoid", ["mean"], ["output"])],
        [],
        [Value("input", 1, 3, 160, 256)],
        [Value("output", 1, 1, 160, 256)]);

    /// <summary>
    /// SCRFD's place: input [1,3,320,320]; outputs in the order OnnxFaceSensor binds them: scores, boxes, five
    /// points, each for strides 8, 16 and 32 ((320/s)² × 2 anchors). Every score is 0, so no face is found.
    /// </summary>
    public static byte[] FaceDetector()
    {
        int[] anchors = [3200, 800, 200];
        (string Name, int Width)[] kinds = [("score", 1), ("bbox", 4), ("kps", 10)];
        var outputs = kinds.SelectMany(k => anchors.Select((n, i) => (Name: $"{k.Name}_{8 << i}", Rows: n, k.Width))).ToList();
        List<byte[]> nodes =
        [
            Node("ReduceMean", ["input.1"], ["mean"], Ints("axes", 1, 2, 3), Int("keepdims", 0)),
            Node("Mul", ["mean", "zero"], ["nothing"]),
            .. outputs.Select(o => Node("Expand", ["nothing", $"{o.Name}_shape"], [o.Name])),
        ];
        List<byte[]> initializers =
        [
            FloatScalar("zero", 0f),
            .. outputs.Select(o => Int64s($"{o.Name}_shape", o.Rows, o.Width)),
        ];
        return Model("scrfd-stand-in", nodes, initializers,
            [Value("input.1", 1, 3, 320, 320)],
            [.. outputs.Select(o => Value(o.Name, o.Rows, o.Width))]);
    }

    /// <summary>The LivePortrait landmark model's place: input [1,3,224,224], output [1,406] (203 x, y pairs).</summary>
    public static byte[] Landmarks() => Model("landmark-stand-in",
        [Node("ReduceMean", ["input"], ["mean"], Ints("axes", 1, 2, 3), Int("keepdims", 0)),
         Node("Sigmoid", ["mean"], ["half"]),
         Node("Expand", ["half", "shape"], ["output"])],
        [Int64s("shape", 1, 406)],
        [Value("input", 1, 3, 224, 224)],
        [Value("output", 1, 406)]);

    /// <summary>Writes the model files under <paramref name="folder"/> as {id}/{version}/{path} and the manifest to <paramref name="manifest"/>.</summary>
    public static void Write(string folder, string manifest)
    {
        foreach (var (id, _, files) in AddOns)
            foreach (var (path, bytes) in files)
            {
                var target = Path.Combine(folder, id, Version, path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
            }
        File.WriteAllText(manifest, Manifest());
    }

    /// <summary>The add-on manifest as AddOnManifest.Parse reads it, with the files' sizes and SHA-256s.</summary>
    public static string Manifest()
    {
        var document = new
        {
            addOns = AddOns.Select(a => new
            {
                id = a.Id,
                name = a.Name,
                version = Version,
                size = a.Files.Sum(f => (long)f.Bytes.Length),
                files = a.Files.Select(f => new
                {
                    path = f.Path,
                    size = (long)f.Bytes.Length,
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Bytes)),
                }),
            }),
        };
        return JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    // ---- ONNX protobuf, by hand (onnx.proto field numbers); IR version 7, opset 13 ----

    private static byte[] Model(string name, IEnumerable<byte[]> nodes, IEnumerable<byte[]> initializers,
        IEnumerable<byte[]> inputs, IEnumerable<byte[]> outputs)
    {
        var graph = new Proto();
        foreach (var node in nodes) graph.Bytes(1, node);          // GraphProto.node
        graph.String(2, name);                                      // GraphProto.name
        foreach (var tensor in initializers) graph.Bytes(5, tensor); // GraphProto.initializer
        foreach (var value in inputs) graph.Bytes(11, value);      // GraphProto.input
        foreach (var value in outputs) graph.Bytes(12, value);     // GraphProto.output
        return new Proto()
            .Varint(1, 7)                                           // ModelProto.ir_version
            .String(2, "genietake-stubs")                           // ModelProto.producer_name
            .Bytes(7, graph.ToArray())                              // ModelProto.graph
            .Bytes(8, new Proto().String(1, "").Varint(2, 13).ToArray()) // ModelProto.opset_import
            .ToArray();
    }

    private static byte[] Node(string op, string[] inputs, string[] outputs, params byte[][] attributes)
    {
        var node = new Proto();
        foreach (var input in inputs) node.String(1, input);
        foreach (var output in outputs) node.String(2, output);
        node.String(3, $"{op}_{outputs[0]}").String(4, op);
        foreach (var attribute in attributes) node.Bytes(5, attribute);
        return node.ToArray();
    }

    // AttributeProto: name 1, i 3, ints 8, type 20 (INT = 2, INTS = 7).
    private static byte[] Int(string name, long value) => new Proto().String(1, name).Varint(3, value).Varint(20, 2).ToArray();

    private static byte[] Ints(string name, params long[] values)
    {
        var attribute = new Proto().String(1, name);
        foreach (var value in values) attribute.Varint(8, value);
        return attribute.Varint(20, 7).ToArray();
    }

    // TensorProto: dims 1, data_type 2 (FLOAT = 1, INT64 = 7), name 8, raw_data 9 (little-endian).
    private static byte[] FloatScalar(string name, float value) =>
        new Proto().Varint(2, 1).String(8, name).Bytes(9, BitConverter.GetBytes(value)).ToArray();

    private static byte[] Int64s(string name, params long[] values)
    {
        var tensor = new Proto().Varint(1, values.Length).Varint(2, 7).String(8, name);
        return tensor.Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray()).ToArray();
    }

    // ValueInfoProto { name 1, type 2: TypeProto { tensor_type 1: { elem_type 1 = FLOAT, shape 2: { dim 1: { dim_value 1 } } } } }
    internal static byte[] Value(string name, params long[] dims)
    {
        var shape = new Proto();
        foreach (var dim in dims) shape.Bytes(1, new Proto().Varint(1, dim).ToArray());
        var tensor = new Proto().Varint(1, 1).Bytes(2, shape.ToArray());
        return new Proto().String(1, name).Bytes(2, new Proto().Bytes(1, tensor.ToArray()).ToArray()).ToArray();
    }

    /// <summary>Protobuf wire format: varints (wire type 0) and length-delimited fields (wire type 2).</summary>
    internal sealed class Proto
    {
        private readonly MemoryStream _bytes = new();

        public Proto Varint(int field, long value)
        {
            Raw((ulong)field << 3);
            Raw((ulong)value);
            return this;
        }

        public Proto Bytes(int field, byte[] value)
        {
            Raw((ulong)field << 3 | 2);
            Raw((ulong)value.Length);
            _bytes.Write(value);
            return this;
        }

        public Proto String(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        public byte[] ToArray() => _bytes.ToArray();

        private void Raw(ulong value)
        {
            for (; value >= 0x80; value >>= 7) _bytes.WriteByte((byte)(value | 0x80));
            _bytes.WriteByte((byte)value);
        }
    }
}
