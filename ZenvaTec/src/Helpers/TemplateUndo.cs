using Newtonsoft.Json;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Deshacer/rehacer del diseñador. Guarda el estado entero de la plantilla (pasa en el momento: es un puñado de recuadros),
/// y agrupa las pulsaciones de una misma tecla en un solo paso — si no, un deshacer borraría letra por letra lo último que escribiste.</summary>
public sealed class TemplateUndo
{
    /// <summary>
    /// At most 100 undo steps; the oldest is dropped first.
    /// </summary>
    private const int Max = 100;
    private string _current;
    /// <summary>
    /// A LinkedList rather than a Stack, so the oldest state can be removed from the front once Max
    /// is exceeded.
    /// </summary>
    private readonly LinkedList<string> _undo = new();
    private readonly Stack<string> _redo = new();
    private string _lastKey = "";
    private DateTime _lastAt;
    private string _clean;

    public TemplateUndo(TitleTemplate start)
    {
        _current = Json(start);
        _clean = _current;
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>
    /// Compares serialized JSON, so undoing back to the saved state counts as clean again.
    /// </summary>
    public bool Dirty => _current != _clean;

    /// <summary>El estado guardado es el que está en disco; con eso se sabe si hay cambios sin guardar.</summary>
    public void MarkClean() => _clean = _current;

    /// <summary>Un cambio seguido del anterior (menos de 1,5 s) y con la misma <paramref name="key"/> se mezcla en el mismo paso.</summary>
    public void Changed(TitleTemplate now, string key = "")
    {
        var next = Json(now);
        // An identical state is ignored and does not clear redo.
        if (next == _current) return;
        var at = DateTime.UtcNow;
        // A change is merged only with the same non-empty key, within 1.5 s, and when a step
        // exists. Merging pushes nothing, so the top entry still holds the state before the first
        // keystroke. An empty key never merges.
        if (!(key.Length > 0 && key == _lastKey && (at - _lastAt).TotalSeconds < 1.5 && _undo.Count > 0))
        {
            _undo.AddLast(_current);
            if (_undo.Count > Max) _undo.RemoveFirst();
        }
        _redo.Clear();
        _current = next;
        _lastKey = key;
        _lastAt = at;
    }

    /// <summary>La próxima pulsación aunque sea la misma tecla va a un paso nuevo — lo llamás al guardar o al cambiar de elemento.</summary>
    public void Break() => _lastKey = "";

    /// <summary>Devuelve el estado anterior deserializado; null si no hay nada que deshacer.</summary>
    public TitleTemplate? Undo()
    {
        if (_undo.Count is 0) return null;
        _redo.Push(_current);
        _current = _undo.Last!.Value;
        _undo.RemoveLast();
        // After undo or redo, the next keystroke always starts a new step.
        _lastKey = "";
        return Read(_current);
    }

    public TitleTemplate? Redo()
    {
        if (_redo.Count is 0) return null;
        // This cannot exceed Max: every redo entry came out of _undo, and Changed clears _redo.
        _undo.AddLast(_current);
        _current = _redo.Pop();
        _lastKey = "";
        return Read(_current);
    }

    public static string Json(TitleTemplate t) => JsonConvert.SerializeObject(t);
    public static TitleTemplate? Read(string json) => JsonConvert.DeserializeObject<TitleTemplate>(json);

    /// <summary>Round-trip por el JSON en vez de compartir referencias: la copia no comparte listas ni campos con el original.</summary>
    public static TitleTemplate Copy(TitleTemplate t) => Read(Json(t))!;
    public static TemplateElement Copy(TemplateElement e) => JsonConvert.DeserializeObject<TemplateElement>(JsonConvert.SerializeObject(e))!;
}
