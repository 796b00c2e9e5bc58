// Stand-in for the add-on download server at the program's UpdateUrl: a plain HTTP file server over a folder
// (by default stubs/addons), answering GET /addons/{id}/{version}/{path} as HttpAddOnDownloads asks for it.
// The folder holds small stand-in ONNX models made by `models` (Models.cs); for this machine only.
using System.Reflection;
using Microsoft.Extensions.FileProviders;

namespace GenieTake.Stubs;

public static class AddOnFiles
{
    /// <summary>The stubs folder this project was built in (set by Servers.csproj).</summary>
    public static string StubsFolder { get; } =
        typeof(AddOnFiles).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "StubsFolder")?.Value ?? Directory.GetCurrentDirectory();

    /// <summary>The folder served at /addons unless another is named: stubs/addons.</summary>
    public static string DefaultFolder => Path.Combine(StubsFolder, "addons");

    /// <summary>Serves <paramref name="folder"/> (default <see cref="DefaultFolder"/>) at /addons.</summary>
    public static WebApplication Map(WebApplication app, string? folder = null)
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder ?? DefaultFolder)),
            RequestPath = "/addons",
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });
        return app;
    }
}
