namespace ZenvaTec.Engine.Output;

/// <summary>The state of the NDI output on this computer.</summary>
public enum NdiState
{
    Starting,
    Ready,
    /// <summary>The NDI runtime is not installed.</summary>
    NoRuntime,
    /// <summary>
    /// Failed covers problems other than the runtime not being installed.
    /// </summary>
    Failed,
    Stopped
}
