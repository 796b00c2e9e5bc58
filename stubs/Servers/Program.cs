// Stand-ins for the servers GenieTake talks to, for runs and tests on this machine (127.0.0.1) only:
//   account  the account service (Account.cs)       dotnet run --project stubs/Servers -- account --urls http://127.0.0.1:3000
//   addons   the add-on download server (AddOnFiles.cs) dotnet run --project stubs/Servers -- addons --urls http://127.0.0.1:5080
//   relay    the Markup relay (Relay.cs)            dotnet run --project stubs/Servers -- relay --urls http://127.0.0.1:5090
//   models   re-make stubs/addons, 002's addons.json and stubs/photo (Models.cs)   dotnet run --project stubs/Servers -- models
// Several names may share one process and one address: `-- account addons relay --urls http://127.0.0.1:3000`.
// Options: --urls (default http://127.0.0.1:3000), --email (the account's email), --folder (the add-on folder).
using GenieTake.Stubs;

var names = args.TakeWhile(a => !a.StartsWith('-')).ToList();
var options = args.Skip(names.Count).ToArray();
if (names.Count == 0 || names.Except(StandIns.Names.Append("models")).Any())
{
    Console.Error.WriteLine($"usage: Servers ({string.Join('|', StandIns.Names)})... [--urls URL] [--email E] [--folder F] | models");
    return 2;
}
if (names is ["models"])
{
    var folder = AddOnFiles.DefaultFolder;
    var manifest = Path.Combine(AddOnFiles.StubsFolder, "..", "GenieTake", "App", "addons.json");
    var photo = Path.Combine(AddOnFiles.StubsFolder, "photo");
    Models.Write(folder, manifest, photo);
    Console.WriteLine($"Wrote the stand-in add-ons to {Path.GetFullPath(folder)}, the manifest to {Path.GetFullPath(manifest)} and the Photo models to {Path.GetFullPath(photo)}.");
    return 0;
}

var app = StandIns.Build(names, options);
await app.RunAsync();
return 0;

namespace GenieTake.Stubs
{
    /// <summary>Starts stand-ins by name, on the command line or in-process (tests).</summary>
    public static class StandIns
    {
        public static readonly string[] Names = ["account", "addons", "relay"];

        /// <summary>
        /// The stand-ins <paramref name="names"/> on one WebApplication, not yet started. <paramref name="args"/> are
        /// ASP.NET Core's own (--urls ...) plus --email and --folder; without --urls it listens on http://127.0.0.1:3000.
        /// </summary>
        public static WebApplication Build(IEnumerable<string> names, string[]? args = null)
        {
            var builder = WebApplication.CreateSlimBuilder(args ?? []);
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:3000");
            var app = builder.Build();
            foreach (var name in names.Distinct())
                _ = name switch
                {
                    "account" => Account.Map(app, app.Configuration["email"] ?? Account.DefaultEmail),
                    "addons" => AddOnFiles.Map(app, app.Configuration["folder"]),
                    "relay" => Relay.Map(app),
                    _ => throw new ArgumentException($"No stand-in is called {name}.", nameof(names)),
                };
            return app;
        }

        /// <summary>
        /// Starts the stand-ins on a free loopback port and returns the running app and its base address
        /// (e.g. http://127.0.0.1:41234); dispose the app to stop them.
        /// </summary>
        public static async Task<(WebApplication App, string Address)> StartAsync(params string[] names)
        {
            var app = Build(names, ["--urls", "http://127.0.0.1:0"]);
            await app.StartAsync();
            return (app, app.Urls.First());
        }
    }
}
