/*
 * Three severities for engine log messages: Info, Warning and Error.
 */
namespace ZenvaTec.Engine;

public enum EngineLogLevel { Info, Warning, Error }
