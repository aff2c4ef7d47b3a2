/*
 * Declares the relay connection states and the overall stream health values.
 */
namespace ZenvaTec.Services.Streaming;

public enum RelayState
{
    Off, Connecting, Live, Retrying
}

public enum StreamHealth
{
    Off, Live, Partial
}
