/*
 * Declares enums for app theme, theme preference, commercial play mode and log level.
 */
namespace ZenvaTec.Services;

public enum AppTheme
{
    Light, Dark
}

public enum ThemePreference
{
    System, Light, Dark
}

public enum CommercialPlayMode
{
    All, Single, Sequential, Random
}

public enum LogLevel
{
    Debug, Info, Warning, Error
}
