using GenieTake.Core;

namespace GenieTake.Tests.Core;

public class AddOnManifestTests
{
    const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    static string Manifest(string id = "solid_color", string version = "1.2", string path = "models/a.onnx",
        string sha = Sha, string name = "Solid colour", string extra = "") =>
        $$"""
        {"addOns":[{"id":"{{id}}","name":"{{name}}","version":"{{version}}","size":10,
          "files":[{"path":"{{path}}","size":10,"sha256":"{{sha}}"}]}{{extra}}]}
        """;

    [Fact]
    public void GoodManifestListsItsAddOnsWithOneSpellingOfEachChecksum()
    {
        var addOns = AddOnManifest.Parse(Manifest(name: " "));

        var addOn = Assert.Single(addOns);
        Assert.Equal("solid_color", addOn.Id);
        // A blank name shows the id.
        Assert.Equal("solid_color", addOn.Name);
        var file = Assert.Single(addOn.Files);
        Assert.Equal("models/a.onnx", file.Path);
        Assert.Equal(Sha.ToLowerInvariant(), file.Sha256);
    }

    [Fact]
    public void NotJsonIsAFormatException() =>
        Assert.Throws<FormatException>(() => AddOnManifest.Parse("{ not json"));

    [Fact]
    public void UnsafeOrUncheckableManifestsAreRefused()
    {
        var second = $$""",{"id":"Solid_Color","name":"x","version":"1","size":1,"files":[]}""";
        string[] refused = [Manifest(path: "../evil.onnx"), Manifest(path: "/etc/evil"), Manifest(path: @"models\\a.onnx"),
            Manifest(id: "../up"), Manifest(version: ".."), Manifest(sha: "1234"), Manifest(extra: second)];

        Assert.All(refused, manifest => Assert.Throws<FormatException>(() => AddOnManifest.Parse(manifest)));
    }

    [Fact]
    public void NullDocumentOrMissingListIsNoAddOns()
    {
        Assert.Empty(AddOnManifest.Parse("null"));
        Assert.Empty(AddOnManifest.Parse("{}"));
    }
}
