/*
 * Checks photo uploads from the phone's photo folder into a node's Camera folder, started and
 * stopped by custom-scheme links while a node folder page is open. Progress is read from a window
 * property on that page. The node records each chunk offset it receives, which lets the tests
 * prove that a resumed upload does not send chunks again.
 */
using System.Security.Cryptography;

namespace BranoNex.Tests;

public class PhotoImportTests
{
    [Fact]
    public async Task ImportsPhotosAndResumesAPausedUploadWithoutResendingChunks()
    {
        var node = Phone.Server.AddNode("Photos");
        // One file just over 8 MiB needs two chunks, at offsets 0 and 8388608; the small file fits
        // in one chunk at offset 0.
        var (big, small) = (RandomNumberGenerator.GetBytes((8 << 20) + 1000), RandomNumberGenerator.GetBytes(1000));
        File.WriteAllBytes(Path.Combine(Phone.Photos, "a.jpg"), big);
        File.WriteAllBytes(Path.Combine(Phone.Photos, "b.jpg"), small);
        var main = await Phone.OpenMain();
        var folder = node.Origin + "/Folders/View?storage=main&folder=Camera";
        await main.Go(folder, folder);
        string Progress() => main.Eval("window.photoImport") ?? "";
        // A two-second delay per chunk keeps the upload in flight, so it can be paused after the
        // first chunk arrives.
        node.ChunkDelay = TimeSpan.FromSeconds(2);
        await main.Go("ixvovik://import-photos");
        await Phone.Until(() => !node.ChunkOffsets.IsEmpty);
        await main.Go("ixvovik://stop-photo-import");
        await Phone.Until(() => Progress().Contains("Import paused"));
        node.ChunkDelay = TimeSpan.Zero;
        await main.Go("ixvovik://import-photos");
        await Phone.Until(() => Progress().Contains("Import finished"));
        Assert.Equal(big, node.Files["Camera/a.jpg"]);
        Assert.Equal(small, node.Files["Camera/b.jpg"]);
        // Offsets 0 and 8 << 20 for the big file, then 0 for the small one, show that the first
        // chunk was not sent again after resuming.
        Assert.Equal([0, 8 << 20, 0], node.ChunkOffsets);
        Phone.Close(main);
        // The photo folder is shared by every test, so each test removes its own files.
        File.Delete(Path.Combine(Phone.Photos, "a.jpg"));
        File.Delete(Path.Combine(Phone.Photos, "b.jpg"));
    }

    [Fact]
    public async Task APageWithoutItsTokenIsRefused()
    {
        var node = Phone.Server.AddNode("No token");
        // This node's forms carry no token, so the upload is answered with HTTP 400, the import
        // pauses and no file is stored.
        node.FormsCarryToken = false;
        File.WriteAllBytes(Path.Combine(Phone.Photos, "c.jpg"), RandomNumberGenerator.GetBytes(100));
        var main = await Phone.OpenMain();
        var folder = node.Origin + "/Folders/View?storage=main&folder=Camera";
        await main.Go(folder, folder);
        await main.Go("ixvovik://import-photos");
        await Phone.Until(() => main.Eval("window.photoImport")?.Contains("Import paused: node returned 400") == true);
        Assert.Empty(node.Files);
        Phone.Close(main);
        File.Delete(Path.Combine(Phone.Photos, "c.jpg"));
    }

    [Fact]
    public async Task StoppingTheWindowPausesAnImport()
    {
        var node = Phone.Server.AddNode("Stopped");
        File.WriteAllBytes(Path.Combine(Phone.Photos, "d.jpg"), RandomNumberGenerator.GetBytes(100));
        node.ChunkDelay = TimeSpan.FromSeconds(5);
        var main = await Phone.OpenMain();
        var folder = node.Origin + "/Folders/View?storage=main&folder=Camera";
        await main.Go(folder, folder);
        await main.Go("ixvovik://import-photos");
        await Phone.Until(() => !node.ChunkOffsets.IsEmpty);
        // Pause and stop without destroy, as when the window leaves the foreground; the running
        // import must report paused and leave no file on the node.
        Phone.Main(() => { Phone.Android.CallActivityOnPause(main); Phone.Android.CallActivityOnStop(main); });
        await Phone.Until(() => main.Eval("window.photoImport")?.Contains("Import paused.") == true);
        Assert.Empty(node.Files);
        Phone.Main(() => Phone.Android.CallActivityOnDestroy(main));
        File.Delete(Path.Combine(Phone.Photos, "d.jpg"));
    }
}
