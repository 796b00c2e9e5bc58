// Makes the stand-in AI models the add-on server hands out, the starter pet it hands out with them, and the add-on
// manifest (addons.json) that lists them: tiny ONNX models (a ModelProto encoded by hand, a few hundred bytes to a few
// KB each) with the input and output names and shapes the program's loaders bind. It also makes two stand-ins for the
// Photo models, which the program fetches from fixed addresses. Nothing is downloaded.
// Run: `dotnet run --project stubs/Servers -- models`.
//   ai/1/modnet.onnx                  OnnxSegmenter:  [1,3,160,256] -> ReduceMean(channels) -> Sigmoid -> [1,1,160,256]
//   face/1/scrfd_2.5g.onnx            OnnxFaceSensor: [1,3,320,320] -> 9 outputs, scores [n,1], boxes [n,4], five
//                                     points [n,10] for n = 3200, 800, 200 (strides 8, 16, 32). A cell's score is
//                                     Sigmoid(10 (its mean brightness - 0.25)), so a bright part is a face: the box is
//                                     3x4 cells around the cell, with eyes, nose and mouth corners inside it
//   face/1/liveportrait/landmark.onnx OnnxFaceSensor: [1,3,224,224] -> [1,406]: 203 distinct points of a face at rest
//                                     in the crop, the mouth opening (points 90 and 102) with the crop's mean brightness
//   pets/1/pip/...                    a starter pet: pet.json with the loops and actions pets play and climb with, each
//                                     clip a one-colour BMP
//   ../photo/birefnet-dynamic-1024.onnx  MacPhotoAi background: [1,3,1024,1024] -> ReduceMean(channels) -> [1,1,1024,1024]
//                                     (the brighter, the more it is kept)
//   ../photo/lama-fp32-512.onnx       MacPhotoAi area: image [1,3,512,512], mask [1,1,512,512] -> output [1,3,512,512]:
//                                     the marked area filled with the mean colour of the rest, 0..255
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
        ("pets", "Starter pets", Pet("pip")),
    ];

    /// <summary>The Photo models by the file names PhotoModels gives them under PhotoModels.Folder.</summary>
    public static IReadOnlyList<(string Path, byte[] Bytes)> PhotoModels { get; } =
        [("birefnet-dynamic-1024.onnx", BackgroundRemover()), ("lama-fp32-512.onnx", AreaRemover())];

    /// <summary>MODNet's place: one input [1,3,160,256], one output [1,1,160,256] (OnnxSegmenter).</summary>
    public static byte[] Segmenter() => Model("modnet-stand-in",
        [Node("ReduceMean", ["input"], ["mean"], Ints("axes", 1), Int("keepdims", 1)),
         Node("Sigmoid", ["mean"], ["output"])],
        [],
        [Value("input", 1, 3, 160, 256)],
        [Value("output", 1, 1, 160, 256)]);

    /// <summary>
    /// SCRFD's place: input [1,3,320,320]; outputs in the order OnnxFaceSensor binds them: scores, boxes, five
    /// points, each for strides 8, 16 and 32 ((320/s)² × 2 anchors). Each cell of a stride scores
    /// Sigmoid(10 (its mean brightness - 0.25)), the input being (value - 127.5) / 128: the test pattern's white bar
    /// scores near 1 and its grey near 0. Every anchor has the same box and five points, in strides from its cell's
    /// corner: a box 3 cells wide and 4 high around the cell, eyes above it, the mouth below.
    /// </summary>
    public static byte[] FaceDetector()
    {
        int[] strides = [8, 16, 32];
        List<byte[]> nodes =
        [
            Node("ReduceMean", ["input.1"], ["brightness"], Ints("axes", 1), Int("keepdims", 1)),
            Node("Sub", ["brightness", "quarter"], ["over"]),
            Node("Mul", ["over", "ten"], ["level"]),
        ];
        List<byte[]> initializers =
        [
            FloatScalar("quarter", 0.25f),
            FloatScalar("ten", 10f),
            Floats("box", [1, 4], 1f, 1.5f, 2f, 2.5f),
            Floats("five", [1, 10], -0.5f, -0.3f, 1.5f, -0.3f, 0.5f, 0.4f, 0f, 1.3f, 1f, 1.3f),
        ];
        foreach (var s in strides)
        {
            long cells = 320 / s * (320 / s), anchors = cells * 2;
            nodes.AddRange(
            [
                Node("AveragePool", ["level"], [$"pooled_{s}"], Ints("kernel_shape", s, s), Ints("strides", s, s)),
                Node("Sigmoid", [$"pooled_{s}"], [$"lit_{s}"]),
                Node("Reshape", [$"lit_{s}", $"cells_{s}"], [$"cell_{s}"]),
                Node("Expand", [$"cell_{s}", $"pairs_{s}"], [$"pair_{s}"]),
                Node("Reshape", [$"pair_{s}", $"score_{s}_shape"], [$"score_{s}"]),
                Node("Expand", ["box", $"bbox_{s}_shape"], [$"bbox_{s}"]),
                Node("Expand", ["five", $"kps_{s}_shape"], [$"kps_{s}"]),
            ]);
            initializers.AddRange(
            [
                Int64s($"cells_{s}", cells, 1), Int64s($"pairs_{s}", cells, 2), Int64s($"score_{s}_shape", anchors, 1),
                Int64s($"bbox_{s}_shape", anchors, 4), Int64s($"kps_{s}_shape", anchors, 10),
            ]);
        }
        (string Name, int Width)[] kinds = [("score", 1), ("bbox", 4), ("kps", 10)];
        return Model("scrfd-stand-in", nodes, initializers,
            [Value("input.1", 1, 3, 320, 320)],
            [.. kinds.SelectMany(k => strides.Select(s => Value($"{k.Name}_{s}", 320 / s * (320 / s) * 2, k.Width)))]);
    }

    /// <summary>
    /// The LivePortrait landmark model's place: input [1,3,224,224] (0..1), output [1,406] (203 x, y pairs in 0..1 of
    /// the crop): the face at rest plus the crop's mean brightness times the mouth's opening.
    /// </summary>
    public static byte[] Landmarks()
    {
        var (face, opening) = Face();
        return Model("landmark-stand-in",
            [Node("ReduceMean", ["input"], ["mean"], Ints("axes", 1, 2, 3), Int("keepdims", 0)),
             Node("Mul", ["mean", "opening"], ["open"]),
             Node("Add", ["face", "open"], ["output"])],
            [Floats("face", [1, 406], face), Floats("opening", [1, 406], opening)],
            [Value("input", 1, 3, 224, 224)],
            [Value("output", 1, 406)]);
    }

    /// <summary>
    /// 203 distinct points on an oval, with those the program measures set where a face has them: the sides (0, 6, 12,
    /// 18 and 24, 30, 36, 42; the face 2/3 of the crop wide), the forehead and chin (3 and 9, the face 2/3 high),
    /// mouth corners 48 and 66 (0.04 apart) and lips 90 and 102, 0.4 apart at full brightness. The points span 2/3
    /// of the crop and sit where the next crop (1.5 times their span, raised by a tenth) puts them again.
    /// </summary>
    private static (float[] Face, float[] Opening) Face()
    {
        var face = new float[406];
        var opening = new float[406];
        void Set(int point, double x, double y) => (face[2 * point], face[2 * point + 1]) = ((float)x, (float)y);
        for (var i = 0; i < 203; i++) Set(i, 0.5 + 0.3 * Math.Cos(2 * Math.PI * i / 203), 0.6 + 0.3 * Math.Sin(2 * Math.PI * i / 203));
        for (var k = 0; k < 4; k++)
        {
            Set(6 * k, 1 / 6.0, 0.45 + 0.1 * k);
            Set(24 + 6 * k, 5 / 6.0, 0.45 + 0.1 * k);
        }
        Set(3, 0.5, 0.6 - 1 / 3.0);
        Set(9, 0.5, 0.6 + 1 / 3.0);
        Set(48, 0.48, 0.72);
        Set(66, 0.52, 0.72);
        Set(90, 0.5, 0.72);
        Set(102, 0.5, 0.72);
        (opening[2 * 90 + 1], opening[2 * 102 + 1]) = (-0.2f, 0.2f);
        return (face, opening);
    }

    /// <summary>
    /// The starter pet <paramref name="name"/>: pet.json with the idle, the loops and the actions a climbing pet
    /// plays (asleep is the sleeping pose), its feet at the bottom middle, a reaction to a smile and to an open
    /// mouth, and each clip a one-colour 4x4 BMP as its placeholder art.
    /// </summary>
    private static (string Path, byte[] Bytes)[] Pet(string name)
    {
        (string Name, double Ms, string Pose, uint Color)[] loops =
            [("walk", 800, "rest", 0x4CAF50), ("walkLeft", 800, "rest", 0x2E7D32), ("sleep", 1200, "asleep", 0x1A237E)];
        (string Name, double Ms, string From, string To, bool Interrupts, uint Color)[] actions =
        [
            ("jump", 800, "rest", "rest", false, 0x2196F3), ("ball", 1600, "rest", "rest", false, 0xF44336),
            ("fall", 1000, "rest", "rest", true, 0x9E9E9E), ("lick", 1600, "rest", "rest", false, 0xE91E63),
            ("fallAsleep", 800, "rest", "asleep", false, 0x7E57C2), ("wakeUp", 800, "asleep", "rest", false, 0xB39DDB),
        ];
        var manifest = new
        {
            name,
            width = 120,
            height = 120,
            idle = new { name = "idle", file = "idle.bmp", durationMs = 1000 },
            idleExitsMs = new[] { 0 },
            loops = loops.Select(l => new { name = l.Name, file = $"{l.Name}.bmp", durationMs = l.Ms, exitsMs = new[] { 0 }, pose = l.Pose }),
            actions = actions.Select(a => new { name = a.Name, file = $"{a.Name}.bmp", durationMs = a.Ms, from = a.From, to = a.To, interrupts = a.Interrupts }),
            reactions = new { smile = "lick", openMouth = "jump" },
            feet = new { x = 60, y = 120 },
        };
        return
        [
            ($"{name}/pet.json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }) + "\n")),
            ($"{name}/idle.bmp", Bmp(0xFF9800)),
            .. loops.Select(l => ($"{name}/{l.Name}.bmp", Bmp(l.Color))),
            .. actions.Select(a => ($"{name}/{a.Name}.bmp", Bmp(a.Color))),
        ];
    }

    /// <summary>A 4x4 picture of one colour (0xRRGGBB): a 24-bit BMP, rows of 12 bytes.</summary>
    private static byte[] Bmp(uint rgb)
    {
        var bmp = new byte[54 + 4 * 12];
        "BM"u8.CopyTo(bmp);
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);  // where the pixels start
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);  // BITMAPINFOHEADER
        BitConverter.TryWriteBytes(bmp.AsSpan(18), 4);   // width
        BitConverter.TryWriteBytes(bmp.AsSpan(22), 4);   // height
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        for (var i = 54; i < bmp.Length; i += 3) (bmp[i], bmp[i + 1], bmp[i + 2]) = ((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16));
        return bmp;
    }

    /// <summary>The background removal model's place (MacPhotoAi binds the first input and output by position).</summary>
    public static byte[] BackgroundRemover() => Model("birefnet-stand-in",
        [Node("ReduceMean", ["input"], ["output"], Ints("axes", 1), Int("keepdims", 1))],
        [],
        [Value("input", 1, 3, 1024, 1024)],
        [Value("output", 1, 1, 1024, 1024)]);

    /// <summary>The area removal model's place: the mask's area takes the mean colour of what is outside it.</summary>
    public static byte[] AreaRemover() => Model("lama-stand-in",
        [Node("Sub", ["one", "mask"], ["keep"]),
         Node("Mul", ["image", "keep"], ["kept"]),
         Node("ReduceMean", ["kept"], ["kept_mean"], Ints("axes", 2, 3), Int("keepdims", 1)),
         Node("ReduceMean", ["keep"], ["keep_mean"], Ints("axes", 2, 3), Int("keepdims", 1)),
         Node("Div", ["kept_mean", "keep_mean"], ["rest"]),
         Node("Mul", ["rest", "mask"], ["fill"]),
         Node("Add", ["kept", "fill"], ["filled"]),
         Node("Mul", ["filled", "levels"], ["output"])],
        [FloatScalar("one", 1f), FloatScalar("levels", 255f)],
        [Value("image", 1, 3, 512, 512), Value("mask", 1, 1, 512, 512)],
        [Value("output", 1, 3, 512, 512)]);

    /// <summary>Writes the add-on files under <paramref name="folder"/> as {id}/{version}/{path}, the manifest to
    /// <paramref name="manifest"/> and the Photo models into <paramref name="photo"/>.</summary>
    public static void Write(string folder, string manifest, string photo)
    {
        Directory.CreateDirectory(photo);
        foreach (var (path, bytes) in PhotoModels) File.WriteAllBytes(Path.Combine(photo, path), bytes);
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

    private static byte[] Floats(string name, long[] dims, params float[] values)
    {
        var tensor = new Proto();
        foreach (var dim in dims) tensor.Varint(1, dim);
        return tensor.Varint(2, 1).String(8, name).Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray()).ToArray();
    }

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
