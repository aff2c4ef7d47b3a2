namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// The direct media URLs found for a watch URL.
///
/// <para>
/// YouTube can deliver video and audio as <i>separate</i> streams, so both URLs are kept here.
/// </para>
/// </summary>
public sealed record ResolvedStream(string Video, string Audio, bool IsLive);
