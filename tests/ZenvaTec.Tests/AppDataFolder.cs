using System.Runtime.CompilerServices;

namespace ZenvaTec.Tests;

/// <summary>
/// The program keeps its files in App.AppDataPath, under the user's application-data folder. Before
/// anything reads it, the tests point that folder (XDG_CONFIG_HOME on Linux) at a temporary one.
/// </summary>
internal static class AppDataFolder
{
    [ModuleInitializer]
    internal static void UseTemporaryFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zenvatec-tests").FullName);
}
