/*
 * Checks FileWatcher against a real temp file. A write to a file that existed when StartWatching
 * was called raises FileChanged with its full path within ten seconds. A file absent at that
 * moment raises nothing, even after it is created and rewritten.
 */
namespace RaltaTor.Tests;

public class FileWatcherTests
{
    [Fact]
    public void WriteToWatchedFile_RaisesFileChangedWithItsPath()
    {
        var dir = Directory.CreateTempSubdirectory("watch").FullName;
        var path = Path.Combine(dir, "RaltaTor.config");
        File.WriteAllText(path, "{}");
        var watcher = new FileWatcher(path);
        var changed = new TaskCompletionSource<string>();
        // TrySetResult keeps the first path and ignores repeat events, since one write may raise
        // more than one.
        watcher.FileChanged += (_, e) => changed.TrySetResult(e.FilePath);

        watcher.StartWatching();
        File.WriteAllText(path, "{\"URL\":\"x\"}");

        Assert.True(changed.Task.Wait(10_000));
        Assert.Equal(path, changed.Task.Result);
        watcher.StopWatching();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MissingFile_IsNotWatched()
    {
        var dir = Directory.CreateTempSubdirectory("watch").FullName;
        var path = Path.Combine(dir, "RaltaTor.config");
        var watcher = new FileWatcher(path);
        var raised = false;
        watcher.FileChanged += (_, _) => raised = true;

        watcher.StartWatching();
        File.WriteAllText(path, "{}");
        File.WriteAllText(path, "{\"URL\":\"x\"}");
        // The one-second pause gives any event time to arrive before the negative check.
        Thread.Sleep(1000);

        Assert.False(raised);
        Directory.Delete(dir, true);
    }
}
