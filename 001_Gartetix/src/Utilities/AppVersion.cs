using System.Reflection;

namespace Gartetix.Utilities;

/// <summary>The running build, read from the assembly: "X.Y.Z+Build".</summary>
public static class AppVersion
{
    private static readonly Version Assembly =
        typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>The fourth part of the assembly version is the build number.</summary>
    public static int BuildNumber => Math.Max(Assembly.Revision, 0);

    public static string Version => $"{Assembly.Major}.{Assembly.Minor}.{Math.Max(Assembly.Build, 0)}+{BuildNumber}";
}
