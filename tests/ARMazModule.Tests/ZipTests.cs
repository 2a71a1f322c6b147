/*
 * Tests ZipWrapper end to end: each test fills its own temporary folder, either with real files or
 * with an archive built in memory by SharpZipLib's ZipOutputStream. It then calls Zip, UnzipFile
 * or UnzipBytes and checks both the returned flag and what ends up on disk.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using lanralia.areditor.runtime;
using Xunit;

public class ZipTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder, which Dispose
    /// deletes recursively.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("armaz-zip").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ZipAndUnzipRoundTripFoldersFilesAndPassword()
    {
        var src = Path.Combine(dir, "pkg");
        Directory.CreateDirectory(Path.Combine(src, "sub", "empty"));
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
        File.WriteAllBytes(Path.Combine(src, "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
        var top = Path.Combine(dir, "top.json");
        File.WriteAllText(top, "{}");
        var zip = Path.Combine(dir, "out.zip");

        // The sources are one folder and one loose file, so the output is expected to hold pkg as
        // its own folder with top.json beside it.
        Assert.True(ZipWrapper.Zip(new[] { src, top }, zip, "pw"));
        var output = Path.Combine(dir, "out");
        Assert.True(ZipWrapper.UnzipFile(zip, output, "pw"));

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(output, "pkg", "a.txt")));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(output, "pkg", "sub", "b.bin")));
        // The empty folder has to survive the round trip even though it holds no file.
        Assert.True(Directory.Exists(Path.Combine(output, "pkg", "sub", "empty")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(output, "top.json")));
        // A missing source makes Zip return false; this call uses the overload without a password.
        Assert.False(ZipWrapper.Zip(new[] { Path.Combine(dir, "missing") }, Path.Combine(dir, "bad.zip")));
        Assert.False(File.Exists(Path.Combine(dir, "bad.zip"))); // no half-written archive left open
    }

    [Fact]
    public void UnzipMakesTheFoldersOfNestedEntriesWithoutFolderEntries()
    {
        var ms = new MemoryStream();
        // IsStreamOwner is false so that disposing the zip stream finishes the archive but leaves
        // ms readable for ToArray.
        using (var zs = new ZipOutputStream(ms) { IsStreamOwner = false })
        {
            // Only a file entry is written, with no entries for d or d/e.
            zs.PutNextEntry(new ZipEntry("d/e/f.txt"));
            zs.Write(new byte[] { 42 }, 0, 1);
        }
        var output = Path.Combine(dir, "nested");

        Assert.True(ZipWrapper.UnzipBytes(ms.ToArray(), output));
        Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(Path.Combine(output, "d", "e", "f.txt")));
    }

    sealed class Failures : UnzipCallbackBase
    {
        public int Count;
        /// <summary>
        /// Only failed finishes are counted, so a count of 1 means exactly one failure report.
        /// </summary>
        public override void OnFinished(bool result) { if (!result) Count++; }
    }

    [Fact]
    public void UnzipBytesOfACorruptArchiveFailsAndSaysSoOnce()
    {
        var callback = new Failures();
        Assert.False(ZipWrapper.UnzipBytes(System.Text.Encoding.ASCII.GetBytes("this is not a zip archive"), Path.Combine(dir, "c"), null, callback));
        Assert.Equal(1, callback.Count);
    }

    [Fact]
    public void UnzipStopsAtAnEntryOutsideTheTargetFolder()
    {
        var ms = new MemoryStream();
        using (var zs = new ZipOutputStream(ms) { IsStreamOwner = false })
        {
            foreach (var name in new[] { "ok.txt", "../escaped.txt", "after.txt" })
            {
                zs.PutNextEntry(new ZipEntry(name));
                zs.Write(new byte[] { 42 }, 0, 1);
            }
        }
        var output = Path.Combine(dir, "target");

        // Entries are read in order: ok.txt is written, ../escaped.txt makes the call fail, and
        // after.txt is never reached.
        Assert.False(ZipWrapper.UnzipBytes(ms.ToArray(), output));
        Assert.True(File.Exists(Path.Combine(output, "ok.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
        Assert.False(File.Exists(Path.Combine(output, "after.txt")));
    }
}
