using System.Diagnostics;
using System.Text;
using GenieTake.Core;
using GenieTake.Mac;

namespace GenieTake.Tests.Engine;

/// <summary>
/// The program's engine as the app starts it in its test run: <see cref="MacEngine"/> over the
/// engine on the synthetic test pattern, with a data folder of its own. The pattern is mid grey
/// (luma 110) with a white bar (luma 235, 64 px wide) across rows 810 to 943.
/// </summary>
internal sealed class EngineRun : IAsyncDisposable
{
    public const int FrameBytes = 1920 * 1080 * 3 / 2;
    public const int BarTop = 810, BarBottom = 945, BarPixels = 64 * (BarBottom - BarTop);

    private readonly StringBuilder _log = new();

    private EngineRun(string folder) => Folder = folder;

    public string Folder { get; }
    public string DataFolder => Path.Combine(Folder, "data");
    public string AiModels => Path.Combine(Folder, "ai");
    public string FaceModels => Path.Combine(Folder, "face");
    public MacEngine Engine { get; private set; } = null!;
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <param name="prepare">Runs on the data folder before the engine starts.</param>
    /// <param name="testPattern">false: on the camera, as a plain start has it.</param>
    public static async Task<EngineRun> StartAsync(Action<string>? prepare = null, bool testPattern = true)
    {
        var run = new EngineRun(Directory.CreateTempSubdirectory("genietake-engine-").FullName);
        Directory.CreateDirectory(run.DataFolder);
        Directory.CreateDirectory(run.AiModels);
        Directory.CreateDirectory(run.FaceModels);
        prepare?.Invoke(run.DataFolder);
        try
        {
            run.Engine = await MacEngine.StartAsync(run.Write, run.DataFolder, () => run.AiModels, () => run.FaceModels,
                testPattern);
        }
        catch
        {
            Directory.Delete(run.Folder, recursive: true);
            throw;
        }
        return run;
    }

    private void Write(string line)
    {
        lock (_log) _log.AppendLine(line);
    }

    /// <summary>The first fresh output frame that <paramref name="wanted"/> accepts.</summary>
    public async Task<byte[]> FrameAsync(Func<byte[], bool> wanted, string what, double seconds = 10)
    {
        var frame = new byte[FrameBytes];
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (Engine.ReadOutputFeed(frame) == FrameReadStatus.Fresh && wanted(frame)) return frame;
            await Task.Delay(15);
        }
        Assert.Fail($"No output frame {what} came within {seconds} s. Log:\n{Log}");
        return frame;
    }

    public async Task StateAsync(SwitchState state, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (Engine.State != state)
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, $"The switch never reached {state}; it is {Engine.State}.");
            await Task.Delay(15);
        }
    }

    /// <summary>Pixels in the bar's rows at exactly the bar's white: all of the bar in a sharp live frame.</summary>
    public static int SharpBar(byte[] frame) => frame.AsSpan(BarTop * 1920, (BarBottom - BarTop) * 1920).Count((byte)235);

    public static byte Luma(byte[] frame, int x, int y) => frame[y * 1920 + x];

    /// <summary>The (U, V) pair of the pixel.</summary>
    public static (byte U, byte V) Chroma(byte[] frame, int x, int y)
    {
        var at = 1920 * 1080 + y / 2 * 1920 + (x & ~1);
        return (frame[at], frame[at + 1]);
    }

    public async ValueTask DisposeAsync()
    {
        await Task.Run(Engine.Stop);
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
