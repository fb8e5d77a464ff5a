namespace RallaLia.Tests;

internal static class BuildOutput
{
    /// <summary>The build folder of another project, built by this one's project references.</summary>
    public static string Of(string project, string framework)
    {
        // tests/RallaLia.Tests/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // Five levels up from <framework> passes the configuration, bin, RallaLia.Tests and tests
        // folders to reach the repository root.
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // Reuses this build's configuration name, so a Debug test run looks in the other project's
        // Debug output.
        return Path.Combine(root, project, "bin", output.Parent.Name, framework);
    }
}
