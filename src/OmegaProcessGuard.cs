using System.Diagnostics;

namespace TalneVel;

static class OmegaProcessGuard
{
    // Refuses while a running process is a known automation tool, by its name, its image's file name
    // and the image's version information.
    internal static void EnsureAllowed()
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var names = new List<string>();
                string?[] metadata = [];
                try
                {
                    names.Add(process.ProcessName);
                    var image = process.ImagePath();
                    if (image.Length > 0)
                    {
                        names.Add(image);
                        var info = FileVersionInfo.GetVersionInfo(image);
                        metadata = [info.ProductName, info.CompanyName, info.FileDescription, info.OriginalFilename];
                    }
                }
                catch (Exception)
                {
                }
                var match = names.SelectMany(name => OmegaAutomationCatalog.Match(name, metadata)).FirstOrDefault();
                if (match != null)
                    throw new InvalidOperationException($"Close {match.Family} ({names[0]}) before starting the game.");
            }
        }
    }
}
