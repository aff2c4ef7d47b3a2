using System.Runtime.CompilerServices;

namespace ZenvaTec.Tests;

/// <summary>
/// The program keeps its files in App.AppDataPath, under the user's application-data folder. Before
/// anything reads it, the tests point that folder (XDG_CONFIG_HOME on Linux) at a temporary one, and
/// create App.AppDataPath as the program's start does.
/// </summary>
internal static class AppDataFolder
{
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zenvatec-tests").FullName);
        Directory.CreateDirectory(App.AppDataPath);
    }
}

/// <summary>
/// The test classes that start a whole MixEngine (LibVLC, the audio and video loops) run one after
/// another: the program itself runs one engine, and two starting at once in one process can crash it.
/// </summary>
[CollectionDefinition(Name)]
public sealed class EngineCollection
{
    public const string Name = "MixEngine";
}
