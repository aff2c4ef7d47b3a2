namespace ZenvaTec.Services;

/// <summary>
/// Un grupo de errores del informe anónimo: el primer texto, cuántas veces se repitió y
/// cuándo. Lo arma <see cref="ErrorReporter"/> (Count y LastAt suben en el sitio) y lo manda
/// <see cref="CommunityService.ReportAsync"/>.
/// </summary>
public sealed class ErrorReportItem
{
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public string Details { get; set; } = "";
    public int Count { get; set; }
    public DateTime FirstAt { get; set; }
    public DateTime LastAt { get; set; }
}
