namespace TalneVel;

// Holds the verified client modules (RF_Online.bin and the client's .dll files) open for reading
// only, so they can't be changed or replaced while the client starts.
sealed class OmegaModuleLease : IDisposable
{
    private List<FileStream> modules;

    private OmegaModuleLease(List<FileStream> modules) => this.modules = modules;

    internal static OmegaModuleLease Acquire(string clientDir, OmegaLaunchVerification verification)
    {
        var paths = Directory.EnumerateFiles(clientDir)
            .Where(path => Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            .Prepend(Path.Combine(clientDir, "RF_Online.bin"));
        var held = new List<FileStream>();
        try
        {
            foreach (var path in paths)
                held.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
        catch
        {
            held.ForEach(stream => stream.Dispose());
            throw;
        }
        return new(held);
    }

    // Hands the hold on to a new lease; this one then releases nothing.
    internal OmegaModuleLease Transfer()
    {
        var next = new OmegaModuleLease(modules);
        modules = [];
        return next;
    }

    public void Dispose()
    {
        modules.ForEach(stream => stream.Dispose());
        modules = [];
    }
}
