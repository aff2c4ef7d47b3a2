using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

public class PlaylistService
{
    private readonly MetadataService _metadata;
    private readonly LoggingService _logger;
    private readonly SynchronizationContext? _ui;
    private int _bulkDepth;
    private CancellationTokenSource? _metadataCts;
    public ObservableCollection<PlaylistItem> Items { get; } = new();
    public event EventHandler? PlaylistChanged;
    public event EventHandler? MetadataRefreshed;

    private bool _onAir = true;

    public PlaylistService(MetadataService metadata, LoggingService logger)
    {
        _metadata = metadata;
        _logger = logger;
        // Captured at construction. If the service is built on a thread with no
        // SynchronizationContext, _ui stays null and batches are applied on the worker thread.
        _ui = SynchronizationContext.Current;
        Items.CollectionChanged += (s, e) =>
        {
            // While a bulk scope is open, per-change recalculation is skipped. The closing
            // BulkScope does it once for the whole batch.
            if (_bulkDepth > 0) return;
            RecalculateTimes();
            PlaylistChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>
    /// Agrupa muchas operaciones sobre la lista en un único recálculo + un único
    /// aviso de PlaylistChanged al final. Dentro del bloque hay que usar Move()
    /// o Items.Move() directo (no Sort() del ObservableCollection): Sort() emite
    /// un Reset y el ListView re-enlaza toda la colección rompiendo la selección.
    /// </summary>
    public IDisposable BeginBulk()
    {
        _bulkDepth++;
        return new BulkScope(this);
    }

    private sealed class BulkScope : IDisposable
    {
        private PlaylistService? _owner;
        public BulkScope(PlaylistService owner) => _owner = owner;
        public void Dispose()
        {
            // Exchange clears the owner on the first Dispose, so a second Dispose of the same
            // scope never decrements _bulkDepth again and never fires a second PlaylistChanged.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner == null) return;
            // Only the outermost scope recalculates and notifies. Nested scopes just decrement the
            // depth, so any nesting still yields one recalculation and one PlaylistChanged.
            if (--owner._bulkDepth > 0) return;
            owner.RecalculateTimes();
            owner.PlaylistChanged?.Invoke(owner, EventArgs.Empty);
        }
    }

    public PlaylistItem AddFile(string filePath)
    {
        var item = CreateItem(_metadata.Read(filePath));
        // Unlike AddFiles, this reads metadata synchronously on the calling thread.
        Items.Add(item);
        return item;
    }

    /// <summary>
    /// Agrega varios archivos en un único insertado masivo. El enriquecimiento de
    /// metadatos (que lee cada archivo y puede activar thumbnails de ~2 s) corre en
    /// segundo plano para que el hilo de UI no lo pague nunca, ni siquiera cuando la
    /// playlist está vacía y el archivo arranca de inmediato.
    /// </summary>
    public void AddFiles(IEnumerable<string> files)
    {
        var added = new List<PlaylistItem>();
        using (BeginBulk())
        {
            foreach (var file in files)
            {
                // Missing or unsupported files are skipped silently. Metadata is filled in later
                // by EnrichInBackground.
                if (!File.Exists(file) || !MediaTypeDetector.IsSupportedMedia(file)) continue;
                var item = CreateItem(new MediaItem { FilePath = file, Type = MediaTypeDetector.Detect(file) });
                Items.Add(item);
                added.Add(item);
            }
        }
        EnrichInBackground(added);
    }

    public void AddDirectory(string dir, bool recursive = true)
    {
        if (!Directory.Exists(dir)) return;
        try
        {
            var all = Directory.EnumerateFiles(dir, "*.*",
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase);
            AddFiles(all);
        }
        catch (Exception ex)
        {
            _logger.Error($"Error al agregar carpeta {dir}", ex);
        }
    }

    private static PlaylistItem CreateItem(MediaItem m)
    {
        return new PlaylistItem
        {
            FilePath = m.FilePath,
            Title = m.Title,
            Artist = m.Artist,
            Album = m.Album,
            Genre = m.Genre,
            Year = m.Year,
            Duration = m.Duration,
            Type = m.Type != MediaType.Unknown ? m.Type : MediaTypeDetector.Detect(m.FilePath),
            CoverArt = m.CoverArt,
            EntryKind = m.EntryKind,
            InputId = m.InputId,
            Until = m.Until,
            Folder = m.Folder,
            Status = PlaylistItemStatus.InQueue
        };
    }

    /// <summary>
    /// Entrada en vivo: una fila especial, no un archivo. Suena
    /// mientras la agenda del router la deja al aire, y la duración es un puntero a
    /// la ventana real en curso.
    /// </summary>
    public PlaylistItem AddLiveInput(Guid inputId, string name, TimeSpan duration, TimeSpan? until, int? index = null)
    {
        var item = CreateItem(new MediaItem
        {
            EntryKind = PlaylistEntryKind.LiveInput,
            InputId = inputId,
            Title = name,
            FilePath = "zenvatec://entrada/" + inputId,
            Duration = duration,
            Until = until
        });
        Insert(item, index);
        _logger.Info(until is { } u
            ? $"Playlist: entrada en vivo «{name}» hasta las {u:hh\\:mm}"
            : $"Playlist: entrada en vivo «{name}» por {duration.TotalMinutes:0} min");
        return item;
    }

    /// <summary>
    /// Inserta un bloque M3U como una sola entrada (EntryKind = Block): el motor
    /// lo abre y reproduce sus archivos de corrido.
    /// </summary>
    public PlaylistItem? AddBlock(string m3uPath, int? index = null)
    {
        if (!File.Exists(m3uPath) || !M3UParser.IsPlaylistFile(m3uPath)) return null;
        var files = M3UParser.Parse(m3uPath);
        var item = CreateItem(new MediaItem
        {
            EntryKind = PlaylistEntryKind.Block,
            FilePath = m3uPath,
            Title = "Bloque: " + Path.GetFileNameWithoutExtension(m3uPath),
            Duration = TimeSpan.FromTicks(files.Sum(e => e.Duration.Ticks))
        });
        Insert(item, index);
        _logger.Info($"Playlist: bloque «{Path.GetFileName(m3uPath)}» ({files.Count} ítems)");
        return item;
    }

    /// <summary>
    /// Convierte un bloque en ítems reales de la playlist en su lugar, para
    /// reordenar o editar archivo por archivo. Operación consciente del operador.
    /// </summary>
    public PlaylistItem? ExpandBlock(PlaylistItem block)
    {
        int i = Items.IndexOf(block);
        if (i < 0) return null;
        var files = M3UParser.Parse(block.FilePath);
        var added = new List<PlaylistItem>(files.Count);
        using (BeginBulk())
        {
            Items.RemoveAt(i);
            foreach (var f in files)
            {
                // Only a nested block that points at this same M3U is dropped.
                if (f.EntryKind == PlaylistEntryKind.Block &&
                    string.Equals(Path.GetFullPath(f.FilePath), Path.GetFullPath(block.FilePath),
                        StringComparison.OrdinalIgnoreCase))
                    continue; // evitar auto referencia
                var item = CreateItem(f);
                // Inserting at i + added.Count keeps the M3U order at the block's former position.
                // A block at index 3 with three files fills 3, 4 and 5.
                Items.Insert(i + added.Count, item);
                added.Add(item);
            }
        }
        _logger.Info($"Bloque «{Path.GetFileName(block.FilePath)}»: {added.Count} ítems insertados en la playlist");
        EnrichInBackground(added);
        // The block row is removed even when nothing is inserted. In that case this returns null.
        return added.FirstOrDefault();
    }
    public PlaylistItem AddSpecial(MediaItem special, int? index = null)
    {
        var item = CreateItem(special);
        Insert(item, index);
        _logger.Info($"Playlist: «{item.DisplayTitle}» agregada en el lugar {Items.IndexOf(item) + 1}");
        return item;
    }

    /// <summary>Inserta en una posición (p. ej. debajo del tema al aire) o al final.</summary>
    private void Insert(PlaylistItem item, int? index)
    {
        // An index outside 0..Count appends instead of throwing.
        if (index is { } i && i >= 0 && i <= Items.Count)
            Items.Insert(i, item);
        else
            Items.Add(item);
        RecalculateTimes();
    }

    public void Remove(PlaylistItem item)
    {
        if (item == null) return;
        if (Items.Contains(item)) Items.Remove(item);
    }

    /// <summary>Quita varios ítems en un único recálculo y un único aviso.</summary>
    public void RemoveMany(IEnumerable<PlaylistItem> items)
    {
        using (BeginBulk())
        {
            // The ToArray snapshot lets callers pass a query over Items itself without
            // invalidating the enumeration.
            foreach (var i in items.ToArray()) Items.Remove(i);
        }
    }

    public void Clear()
    {
        // Cancels pending enrichment so batches for the cleared rows are dropped.
        _metadataCts?.Cancel();
        Items.Clear();
    }

    public void MoveUp(PlaylistItem item)
    {
        int idx = Items.IndexOf(item);
        if (idx > 0) Items.Move(idx, idx - 1);
    }

    public void MoveDown(PlaylistItem item)
    {
        int idx = Items.IndexOf(item);
        if (idx >= 0 && idx < Items.Count - 1) Items.Move(idx, idx + 1);
    }

    /// <summary>
    /// Modo «Al aire»: cuando está activo, la columna Inicio estima
    /// la hora de arranque de cada tema según lo que va sonando/por sonar. Lógica
    /// pura: el motor solo informa cuándo cambia el tema en curso y cuánto le queda.
    /// </summary>
    public bool OnAir
    {
        get => _onAir;
        set
        {
            if (_onAir == value) return;
            _onAir = value;
            RecalculateTimes();
        }
    }

    /// <summary>
    /// Ancla del modo «Al aire»: el tema al aire termina a esta hora, y los que
    /// están debajo encadenan desde ahí.
    /// </summary>
    private PlaylistItem? _anchorItem;

    /// <summary>Último ancla válido (hora exacta declarada por el motor). Sigue
    /// activo — sintetizado sin drift — aun después de moverse el cursor.</summary>
    public DateTime AnchorEnd { get; private set; }

    /// <summary>Ancla la vista: el tema en curso termina a esta hora (declarada
    /// por el motor). Se aplica en modo «Al aire» y también en modo «Reproducción
    /// continua», donde la columna muestra la hora real a la que pasará cada tema
    /// — en Reproducción continua los temas de arriba son historia conocida (cada
    /// uno arranca tal cual terminó el anterior) y solo los de abajo se estiman
    /// desde el ancla.
    /// </summary>
    public void AnchorTimes(PlaylistItem item, DateTime end)
    {
        // The same item with an end within 2 s of the current anchor is ignored, which avoids a
        // recalculation on every small report. A null item repeated is always ignored.
        if (item == _anchorItem &&
            (item == null || Math.Abs((end - AnchorEnd).TotalSeconds) < 2)) return; // sin cambios
        _anchorItem = item;
        AnchorEnd = end;
        RecalculateTimes();
    }

    public void RecalculateTimes()
    {
        // Modo «Al aire», contrato estricto: la hora mostrada es la
        // hora REAL de arranque, nunca una proyección hacia adelante. El circuito
        // (engine, STOP de MPV) ancla en _anchor al tema que suena y lo declara;
        // el tema anclado se calcula PARA ATRĂS desde ese ancla y los de abajo
        // encadenan desde su fin.
        DateTime cursor = DateTime.Now;
        TimeSpan offset = TimeSpan.Zero;
        // Without an anchor, or if the anchored item is no longer in the list, anchor is -1 and
        // every row chains forward from now.
        int anchor = _anchorItem == null ? -1 : Items.IndexOf(_anchorItem);
        for (int i = 0; i < Items.Count; i++)
        {
            // Order is 1-based and always matches the row's current position.
            Items[i].Order = i + 1;
            if (_onAir)
            {
                Items[i].StartOffset = null;
                if (i < anchor)
                {
                    // Reproducción continua: temas de arriba = historia conocida —
                    // cada uno arranca tal cual terminó el anterior, sin cálculo
                    // hacia atrás (que generaba minutos negativos).
                    if (Items[i].EstimatedStartTime == default)
                        Items[i].EstimatedStartTime = cursor;
                }
                else if (i == anchor)
                {
                    // Comienza = termina − duración. Se aplica también el modo
                    // Reproducción continua: tras un archivo faltante o un retardo
                    // manual la cadena entrante deja de estar alineada con el ancla
                    // del circuito, y estimarlo hacia adelante desde la hora
                    // prometida falsearía toda la cola.
                    Items[i].EstimatedStartTime = AnchorEnd - Items[i].Duration;
                    cursor = AnchorEnd;
                }
                else
                {
                    Items[i].EstimatedStartTime = cursor;
                    // A skipped row still shows a start time but adds nothing to the chain, so the
                    // next row starts at the same time.
                    if (!Items[i].IsSkipped) cursor += Items[i].Duration;
                }
            }
            else
            {
                // Off air, StartOffset is the running total from zero, skipped rows included, and
                // EstimatedStartTime is left untouched.
                Items[i].StartOffset = offset;
                offset += Items[i].Duration;
            }
        }
    }

    /// <summary>Inserta copias de los ítems (duplicados de lista) al final o en un
    /// índice, conservando la selección. En lote.</summary>
    public List<PlaylistItem> InsertCopies(IEnumerable<PlaylistItem> source, int? index = null)
    {
        var copies = source.Select(i => i.CopyForList()).ToList();
        // Out-of-range indices are clamped: index 99 with 10 rows appends at 10. at++ keeps the
        // copies in source order.
        int at = index is { } i2 ? Math.Clamp(i2, 0, Items.Count) : Items.Count;
        using (BeginBulk())
        {
            foreach (var c in copies) Items.Insert(at++, c);
        }
        return copies;
    }

    public void LoadFromM3U(string filePath)
    {
        var sw = Stopwatch.StartNew();
        // Loading replaces every row, so enrichment still running for the old rows is cancelled
        // first.
        _metadataCts?.Cancel();
        var files = M3UParser.Parse(filePath);
        var loaded = new List<PlaylistItem>(files.Count);
        using (BeginBulk())
        {
            Items.Clear();
            foreach (var file in files)
            {
                var item = CreateItem(file);
                Items.Add(item);
                loaded.Add(item);
            }
        }
        _logger.Info($"Playlist cargada: {filePath} ({Items.Count} ítems, {sw.ElapsedMilliseconds} ms)");
        EnrichInBackground(loaded);
    }

    public void SaveToM3U(string filePath)
    {
        M3UParser.Export(Items, filePath);
        _logger.Info($"Playlist guardada: {filePath} ({Items.Count} ítems)");
    }

    public TimeSpan GetTotalDuration()
    {
        var total = TimeSpan.Zero;
        foreach (var i in Items) total += i.Duration;
        return total;
    }

    /// <summary>
    /// Enriquece metadatos en un hilo de segundo
    /// plano — nunca en el hilo de UI — y aplica por lotes en el Dispatcher.
    /// Cancela cualquier lectura de metadatos anterior.
    /// </summary>
    private void EnrichInBackground(List<PlaylistItem> items)
    {
        if (items.Count == 0) return;
        var cts = new CancellationTokenSource();
        // Swaps in the new source and cancels the previous one. Only the latest enrichment run can
        // still apply results, so a newer load or refresh supersedes an older one.
        Interlocked.Exchange(ref _metadataCts, cts)?.Cancel();
        var token = cts.Token;
        Task.Run(() =>
        {
            var batch = new List<(PlaylistItem item, MediaItem meta)>();
            foreach (var item in items)
            {
                if (token.IsCancellationRequested) return;
                // Blocks and live inputs are never read, and files missing on disk keep their
                // current metadata.
                if (item.EntryKind != PlaylistEntryKind.File || !File.Exists(item.FilePath))
                    continue;
                batch.Add((item, _metadata.Read(item.FilePath)));
                // Results go out in batches of 25. With 60 readable files the UI gets 25, then 25,
                // then a final 10 that also recalculates times.
                if (batch.Count >= 25)
                {
                    PostBatch(batch, token, false);
                    batch = new List<(PlaylistItem, MediaItem)>();
                }
            }
            // Always posts the final batch, even when it is empty, so times are recalculated and
            // MetadataRefreshed fires once. A cancelled run returns early and skips both.
            PostBatch(batch, token, true);
        }, token);
    }

    // Aplica al hilo de UI (nunca toca ObservableObject desde background — lección
    // documentada de EntryKind). El último lote recalcula tiempos una
    // sola vez al final — antes disparaba la relectura por cada canción, con el
    // efecto visible de que el modo «Al Aire» hacía saltar filas solo.
    private void PostBatch(List<(PlaylistItem item, MediaItem meta)> batch,
                           CancellationToken token, bool final)
    {
        void Apply()
        {
            // The token is checked again on the UI side: a batch posted before cancellation is
            // dropped when it finally runs, so stale metadata never lands on reused or removed
            // rows.
            if (token.IsCancellationRequested) return;
            foreach (var (item, meta) in batch)
                item.ApplyMetadata(meta);
            if (final)
            {
                RecalculateTimes();
                MetadataRefreshed?.Invoke(this, EventArgs.Empty);
            }
        }
        if (_ui != null) _ui.Post(_ => Apply(), null);
        else Apply();
    }

    // -----------------------------------------------------------------------
    // Ordenar, barajar, quitar duplicados y faltantes
    // -----------------------------------------------------------------------

    /// <summary>Ordena por título sin alterar la posición de la fila al aire.</summary>
    public void SortByTitle(PlaylistItem? onAir)
        => ReorderUpcoming(onAir, items => items.OrderBy(i => i.DisplayTitle, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>Ordena por artista, y por título dentro de cada artista.</summary>
    public void SortByArtist(PlaylistItem? onAir)
        => ReorderUpcoming(onAir, items => items.OrderBy(i => i.Artist, StringComparer.CurrentCultureIgnoreCase)
                                                .ThenBy(i => i.DisplayTitle, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>Ordena por duración, de menor a mayor.</summary>
    public void SortByDuration(PlaylistItem? onAir)
        => ReorderUpcoming(onAir, items => items.OrderBy(i => i.Duration));

    /// <summary>
    /// Baraja los que están en la cola, respetando la fila al aire.
    /// La fila al aire, las pausadas retomables y las filas especiales (bloques,
    /// entradas en vivo) permanecen en su lugar — barajarlas rompería su función.
    /// Devuelve la cantidad de filas movidas.
    /// </summary>
    public int Shuffle(PlaylistItem? onAir)
    {
        // Las pistas (archivos en cola) barajadas entre sí; la fila al aire, las
        // pausadas retomables y las filas especiales quedan en su lugar.
        var order = Items.ToList();
        // Only queued File rows take part. The on-air row, Playing/Interrupted rows and special
        // rows keep their exact indices.
        var slots = Enumerable.Range(0, order.Count).Where(i =>
            !ReferenceEquals(order[i], onAir) &&
            order[i].EntryKind == PlaylistEntryKind.File &&
            order[i].Status is not (PlaylistItemStatus.Playing or PlaylistItemStatus.Interrupted)).ToList();
        var mix = slots.Select(i => order[i]).ToList();
        // Fisher-Yates (barajado de la playlist — no hay salida privada implicada).
        for (int i = mix.Count - 1; i > 0; i--)
        {
            int j = System.Random.Shared.Next(i + 1);
            (mix[i], mix[j]) = (mix[j], mix[i]);
        }
        for (int k = 0; k < slots.Count; k++)
            order[slots[k]] = mix[k];
        using (BeginBulk())
        {
            for (int i = 0; i < order.Count; i++)
            {
                // Rows are placed left to right. After placing 0..i-1, the wanted row sits at
                // index i or later, so one Move per row reaches the shuffled order.
                int cur = Items.IndexOf(order[i]);
                if (cur != i) Items.Move(cur, i);
            }
        }
        // Played tracks that were shuffled go back to InQueue. Rows outside the shuffle keep their
        // status.
        foreach (var p in mix.Where(p => p.Status == PlaylistItemStatus.Played))
            p.Status = PlaylistItemStatus.InQueue; // el orden nuevo reabre la ronda
        _logger.Info($"Playlist barajada: {mix.Count} pistas (la que suena y las filas especiales quedan en su lugar)");
        return mix.Count;
    }

    /// <summary>
    /// Relee la duración de todos los archivos de la playlist - util al ajustar
    /// el Alargue o tras modificar archivos. Corre en segundo plano: la duracion
    /// de cada archivo tiene que reabrirse (TagLib / probe del engine) y con una
    /// playlist de cientos de temas eso congela la ventana; llega por lotes via
    /// el mismo ApplyMetadata que usa la carga inicial.
    /// </summary>
    public void RefreshDurations()
    {
        // Restarting enrichment also cancels any load-time enrichment still in progress.
        var items = Items.Where(i => i.EntryKind == PlaylistEntryKind.File).ToList();
        _logger.Info($"Playlist: actualizando duraciones de {items.Count} archivos");
        EnrichInBackground(items);
    }

    /// <summary>
    /// Non-movable rows act as fixed barriers. With A B [live] C D, sorting reorders A,B and C,D
    /// separately and nothing crosses the live row.
    /// </summary>
    private static bool IsMovable(PlaylistItem item) =>
        item.EntryKind == PlaylistEntryKind.File &&
        item.Status is PlaylistItemStatus.InQueue or PlaylistItemStatus.Played or PlaylistItemStatus.Error;

    /// <summary>
    /// Reordena los ítems justo debajo del que suena (o desde arriba si nadie
    /// suena), sin mover ese ítem ni las pausas retomables.
    /// </summary>
    private int ReorderUpcoming(PlaylistItem? onAir, Func<IEnumerable<PlaylistItem>, IEnumerable<PlaylistItem>> reorder)
    {
        // If onAir is not in Items, IndexOf gives -1, so reordering starts at the top.
        int start = onAir is null ? 0 : Items.IndexOf(onAir) + 1;
        var list = Items.ToList();
        int changed = 0;
        int i = start;
        while (i < list.Count)
        {
            if (!IsMovable(list[i]))
            {
                i++;
                continue;
            }
            int j = i;
            while (j < list.Count && IsMovable(list[j])) j++;
            var ordered = reorder(list.GetRange(i, j - i)).ToList();
            for (int k = 0; k < ordered.Count; k++)
                list[i + k] = ordered[k];
            // Counts every row in a reordered run, not only rows that actually changed position.
            changed += ordered.Count;
            i = j;
        }
        using (BeginBulk())
        {
            // Mover con Items.Move (no Sort): conserva la selección y emite un
            // Move puntual en vez de un Reset.
            for (int k = start; k < list.Count; k++)
            {
                int cur = Items.IndexOf(list[k]);
                if (cur != k) Items.Move(cur, k);
            }
        }
        return changed;
    }

    /// <summary>Duplicados: misma ruta, o mismo archivo y misma duración.</summary>
    public List<PlaylistItem> FindDuplicates(PlaylistItem? onAir)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dupes = new List<PlaylistItem>();
        foreach (var item in Items)
        {
            if (item.EntryKind != PlaylistEntryKind.File) continue;
            bool samePath = !paths.Add(NormalizePath(item.FilePath));
            // Second key: file name plus rounded seconds, e.g. "a.mp3|215" for 214.6 s. Rows with
            // zero duration are compared by path only.
            bool sameFileAndLength = item.Duration > TimeSpan.Zero &&
                !keys.Add($"{Path.GetFileName(item.FilePath)}|{(int)Math.Round(item.Duration.TotalSeconds)}");
            // The first occurrence is kept and later ones are reported. The on-air row is never
            // reported but still registers its keys, so a later copy of it is reported. If the
            // on-air row is itself the later copy, the earlier one stays.
            if ((samePath || sameFileAndLength) && !ReferenceEquals(item, onAir))
                dupes.Add(item);
        }
        return dupes;
    }

    /// <summary>Quita los duplicados encontrados. Devuelve la cantidad quitada.</summary>
    public int RemoveDuplicates(PlaylistItem? onAir)
    {
        var dupes = FindDuplicates(onAir);
        RemoveMany(dupes);
        _logger.Info($"Playlist: {dupes.Count} duplicados quitados");
        return dupes.Count;
    }

    private static string NormalizePath(string path)
    {
        // URIs such as live-input rows are compared verbatim. A path GetFullPath rejects falls
        // back to the raw string.
        if (path.Contains("://")) return path;
        try
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Quita los archivos que faltan en disco. No toca el archivo que está al
    /// aire. Devuelve la cantidad quitada.
    /// </summary>
    public int RemoveMissing(PlaylistItem? onAir)
    {
        var missing = Items.Where(i => !ReferenceEquals(i, onAir) && IsMissing(i)).ToList();
        RemoveMany(missing);
        _logger.Info($"Playlist: {missing.Count} archivos faltantes quitados");
        return missing.Count;
    }

    /// <summary>Cantidad de archivos de la playlist que faltan en disco.</summary>
    public int CountMissing() => Items.Count(IsMissing);

    /// <summary>
    /// Special rows and URI rows never count as missing.
    /// </summary>
    private static bool IsMissing(PlaylistItem i) =>
        !i.IsSpecial && !i.FilePath.Contains("://") && !File.Exists(i.FilePath);

    /// <summary>Exporta la playlist a CSV — planilla para análisis.</summary>
    public void ExportCsv(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Orden;Inicio estimado;Título;Artista;Álbum;Duración;Tipo;Categoría;Archivo");
        foreach (var i in Items)
            sb.AppendLine(string.Join(";",
                i.Order.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CsvField(i.EstimatedStartTimeDisplay),
                CsvField(i.DisplayTitle),
                CsvField(i.Artist),
                CsvField(i.Album),
                CsvField(i.DurationDisplay),
                CsvField(i.Type == MediaType.Video ? "Video" : "Audio"),
                CsvField(i.Category),
                CsvField(i.FilePath)));
        // The BOM marks the file as UTF-8 so accented headers and titles are read correctly when
        // the file is opened as a spreadsheet.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        _logger.Info($"Playlist exportada a CSV: {path} ({Items.Count} ítems)");
    }

    internal static string CsvField(string? v)
        => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
