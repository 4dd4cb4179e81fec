namespace TalneVel.Tests;

public class StartTests
{
    [Fact]
    public void ProgressReachesTheNamesTheFormReads()
    {
        var file = new LauncherManifestFile { Path = "Data/a.bin", Size = 100 };
        var progress = new LauncherUpdateProgress([file]).Report(file, "Downloading", 50, 100);
        Assert.Equal(("Downloading", "Data/a.bin", 50L, 100L, 1, 1), (progress.Message, progress.FileName, progress.FileBytes, progress.FileSize, progress.Current, progress.Total));
    }
}
