using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QuavoNor.DraftBridge;
using QuavoNor.DraftBridge.Updater;
using QuavoNor.DraftBridge.Updates;
using UnityEngine;

namespace QuavoNor.Tests.Online;

/// <summary>An update from the server's release folder, and the panel's shared image cache.</summary>
[Collection("online")]
public class UpdateAndImageTests(LeagueServerFixture server)
{
    [Fact]
    public async Task UpdateIsFoundStagedAndAppliedByThePatcher()
    {
        // A game at 0.5.20 with the update patcher in place, and a release 0.5.21 of this build on the server.
        var game = Path.Combine(server.Root, "update-game");
        var plugins = Path.Combine(game, "BepInEx", "plugins", "QuavoNor");
        var patcher = Path.Combine(game, "BepInEx", "patchers", "QuavoNorUpdater");
        foreach (var dir in new[] { plugins, patcher }) Directory.CreateDirectory(dir);
        byte[] core = File.ReadAllBytes(typeof(DraftClient).Assembly.Location), plugin = File.ReadAllBytes(typeof(ImportWindowState).Assembly.Location);
        File.WriteAllBytes(Path.Combine(plugins, "QuavoNor.Core.dll"), core);
        File.WriteAllText(Path.Combine(plugins, "QuavoNor.dll"), "the plug-in at 0.5.20");
        File.Copy(typeof(UpdatePatcher).Assembly.Location, Path.Combine(patcher, "QuavoNor.Updater.dll"));
        // The example release is the installed version: up to date.
        Assert.Null(await new UpdateClient(server.Http).Check("0.5.20", default));
        var release = Path.Combine(server.Data, "release");
        File.WriteAllBytes(Path.Combine(release, "QuavoNor.Core.dll"), core);
        File.WriteAllBytes(Path.Combine(release, "QuavoNor.dll"), plugin);
        File.WriteAllText(Path.Combine(release, "version.txt"), "0.5.21");
        try
        {
            Assert.Null(await new UpdateClient(server.Http).Check("0.5.21", default));
            var offer = await new UpdateClient(server.Http).Check("0.5.20", default);
            Assert.Equal("0.5.21", offer!.Release.Version);
            BepInEx.Paths.SetGameRoot(game);
            await new UpdateClient(server.Http).Stage(offer, BepInEx.Paths.BepInExRootPath, default);
            // The next start: the patcher runs before plug-ins load.
            new UpdatePatcher().Initialize();
            Assert.Equal(plugin, File.ReadAllBytes(Path.Combine(plugins, "QuavoNor.dll")));
            Assert.False(Directory.Exists(Path.Combine(UpdateInstaller.Storage(BepInEx.Paths.BepInExRootPath), "pending")));
        }
        finally { File.WriteAllText(Path.Combine(release, "version.txt"), "0.5.20"); }
    }

    /// <summary>Built as the panel builds its shared images: fetched by TradingClient.Image, decoded into a texture.</summary>
    internal static SessionImageCache<Texture2D> Images(HttpClient http) => new((path, ct) => new TradingClient(http).Image(path, ct),
        (path, bytes) => { var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false); return ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(bytes), true) ? texture : throw new InvalidDataException("image_invalid"); },
        texture => UnityEngine.Object.Destroy(texture), default, concurrency: 4, capacity: 1024, isAlive: texture => texture);

    /// <summary>Pumps the cache until the image is there or about five seconds have passed.</summary>
    internal static Texture2D? Load(SessionImageCache<Texture2D> images, string path)
    {
        images.Request(path, true);
        Texture2D? texture = null;
        for (var i = 0; i < 100 && !images.TryGet(path, out texture); i++) { images.Pump(DateTimeOffset.UtcNow); Thread.Sleep(50); }
        return texture;
    }

    [Fact]
    public void ImageComesThroughTheSessionCache()
    {
        using var images = Images(server.Http);
        Assert.Equal((1, 1), (Load(images, "/system/bid/gold.png")!.width, Load(images, "/system/bid/factions/human.png")!.height));
    }
}
