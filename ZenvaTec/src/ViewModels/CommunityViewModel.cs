/*
 * Drives the community sidebar: a fixed support room plus the rooms the server lists, the open
 * room's messages, the composer and the unread badges. A DispatcherTimer calls PollNowAsync, first
 * 20 seconds after Start and then every 5 seconds while the panel is open or every 60 while it is
 * closed. ApplySync reconciles the room list and counters with the server, and FetchNewAsync
 * appends only messages newer than the last one shown. Read positions live in
 * AppSettings.CommunityLastRead and are persisted through the supplied callback. A room version
 * counter, bumped on each room switch, lets replies that arrive late for an earlier room be
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels
{
    public sealed class CommunityViewModel : ViewModelBase
    {
        public static readonly TimeSpan ClosedInterval = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan OpenInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan FirstSync = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Cap on Messages: with 300 shown and 5 new arriving, AddMessages removes the 5 oldest.
        /// </summary>
        private const int MaxShown = 300;

        private readonly CommunityService _service;
        private readonly AppSettings _settings;
        private readonly Action _saveSettings;

        // Slot 0 is always the support room, which the server's room list skips;
        // slots 1+ follow the order the server sends.
        public ObservableCollection<CommunityRoomItem> Rooms { get; } = [];
        public ObservableCollection<CommunityMessageItem> Messages { get; } = [];

        private CommunityRoomItem? _selectedRoom;
        private string _draft = "";
        /// <summary>
        /// Blocks a second SendAsync while one is awaiting; SendLogAsync sets it too.
        /// </summary>
        private bool _sending;
        private bool _canWrite = true;
        private string _readOnlyText = "";
        private string _notice = "";
        private bool _noticeNeedsVerify;
        private string _status = "";
        private int _totalUnread;

        // State for the currently open room: which messages are on screen and the
        // request version, so an answer that comes back late does not fill in a
        // different room than the one being shown.
        private long _lastShownId;
        /// <summary>
        /// Bumped by LoadRoomAsync; fetches capture it before awaiting and discard their result if
        /// it has changed.
        /// </summary>
        private int _roomVersion;

        private readonly DispatcherTimer _timer;
        /// <summary>
        /// A tick or panel opening during a poll in flight returns at once instead of queuing a
        /// second sync.
        /// </summary>
        private bool _polling;
        private bool _firstSyncDone;
        /// <summary>
        /// The saved non-support room; it cannot be selected at Start because only the support room
        /// exists until the first sync.
        /// </summary>
        private string? _pendingRoom;

        public CommunityViewModel(CommunityService service, AppSettings settings, Action saveSettings)
        {
            _service = service;
            _settings = settings;
            _saveSettings = saveSettings;
            // The code must match SupportCode; ApplySync skips server entries with it and never
            // removes or moves slot 0.
            Rooms.Add(new CommunityRoomItem("soporte", "Soporte ELVEVAN",
                "Tu conversación privada con ELVEVAN: preguntas, problemas y tu registro.", true));
            _selectedRoom = Rooms[0];
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = FirstSync };
            _timer.Tick += (_, _) =>
            {
                // Each tick picks the next interval from the current panel state before polling.
                _timer.Interval = PanelOpen ? OpenInterval : ClosedInterval;
                _ = PollNowAsync();
            };
        }

        /// <summary>
        /// Null until the first successful sync; UpdateWritable and Explain receive it as it is.
        /// </summary>
        public CommunityMe? Me { get; private set; }

        public int TotalUnread
        {
            get => _totalUnread;
            private set
            {
                if (!SetProperty(ref _totalUnread, value)) return;
                OnPropertyChanged(nameof(UnreadBadge));
                OnPropertyChanged(nameof(HasUnread));
            }
        }

        public bool HasUnread => _totalUnread > 0;
        public string UnreadBadge => _totalUnread > 99 ? "99+" : _totalUnread.ToString();

        public CommunityRoomItem? SelectedRoom
        {
            get => _selectedRoom;
            set
            {
                // Null and the current item are ignored, so _selectedRoom never becomes null and
                // reselecting does not reload the room.
                if (value == null || ReferenceEquals(value, _selectedRoom)) return;
                _selectedRoom = value;
                // Stored in settings without calling _saveSettings here; Start reads it back.
                _settings.CommunityRoom = value.Code;
                OnPropertyChanged(nameof(SelectedRoom));
                OnPropertyChanged(nameof(RoomTitle));
                OnPropertyChanged(nameof(RoomDescription));
                OnPropertyChanged(nameof(ShowSupportTools));
                ClearNotice();
                UpdateWritable();
                _ = LoadRoomAsync();
            }
        }

        /// <summary>
        /// These rely on _selectedRoom being set in the constructor and never cleared.
        /// </summary>
        public string RoomTitle => _selectedRoom!.Name;
        public string RoomDescription => _selectedRoom!.Description;
        public bool ShowSupportTools => _selectedRoom!.IsSupport;

        public string Draft
        {
            get => _draft;
            set { if (SetProperty(ref _draft, value ?? "")) OnPropertyChanged(nameof(Counter)); }
        }

        public string Counter => $"{_draft.Length} / {CommunityService.MaxText}";

        public bool Sending
        {
            get => _sending;
            private set => SetProperty(ref _sending, value);
        }

        public bool CanWrite
        {
            get => _canWrite;
            private set => SetProperty(ref _canWrite, value);
        }

        public string ReadOnlyText
        {
            get => _readOnlyText;
            private set => SetProperty(ref _readOnlyText, value);
        }

        private void UpdateWritable()
        {
            // A ban still allows the support room, and its text takes precedence over the
            // read-only room text.
            if (Me?.Banned == true && !_selectedRoom!.IsSupport)
            {
                CanWrite = false;
                ReadOnlyText = "Esta PC está bloqueada en la comunidad.";
                return;
            }
            if (!_selectedRoom!.Writable)
            { CanWrite = false; ReadOnlyText = "En esta sala solo publica ELVEVAN."; return; }
            CanWrite = true;
            ReadOnlyText = "";
        }

        public string Notice
        {
            get => _notice;
            private set { if (SetProperty(ref _notice, value)) OnPropertyChanged(nameof(HasNotice)); }
        }

        public bool HasNotice => _notice.Length > 0;

        public bool NoticeNeedsVerify
        {
            get => _noticeNeedsVerify;
            private set => SetProperty(ref _noticeNeedsVerify, value);
        }

        public void ShowNotice(string text, bool needsVerify = false)
        {
            Notice = text;
            NoticeNeedsVerify = needsVerify;
        }

        public void ClearNotice() => ShowNotice("");

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        private void RecountUnread() => TotalUnread = Rooms.Sum(r => r.Unread);

        private async Task LoadRoomAsync()
        {
            // Bumping before clearing makes a fetch still in flight for the previous room discard
            // its reply.
            _roomVersion++;
            _lastShownId = 0;
            Messages.Clear();
            // With the panel closed the room stays empty until a poll runs while it is open.
            if (PanelOpen) await FetchNewAsync();
        }

        // Only ever asks for what is new after the newest message on screen, and never
        // replaces what is already there.
        private async Task FetchNewAsync()
        {
            var room = _selectedRoom!;
            var version = _roomVersion;
            // A room's first request (last id 0) asks for 50 messages, later ones for 100; the
            // support call takes only the last id.
            var reply = room.IsSupport
                ? await _service.SupportMessagesAsync(_lastShownId)
                : await _service.MessagesAsync(room.Code, _lastShownId, _lastShownId == 0 ? 50 : 100);
            if (version != _roomVersion) return;
            if (!reply.Ok)
            {
                // Offline and rate-limited failures stay silent because the next poll retries;
                // NOT_VERIFIED also flags the notice for verification.
                if (!reply.IsOffline && reply.Reason != "RATE_LIMITED")
                    ShowNotice(CommunityService.Explain(reply, Me), reply.Reason == "NOT_VERIFIED");
                return;
            }
            AddMessages(room, CommunityMessage.ListFrom(reply.Body?["messages"]));
        }

        private void AddMessages(CommunityRoomItem room, IEnumerable<CommunityMessage> list)
        {
            foreach (var message in list)
                if (message.Id > _lastShownId)
                {
                    Messages.Add(new CommunityMessageItem(message, room.IsSupport));
                    _lastShownId = message.Id;
                }
            while (Messages.Count > MaxShown) Messages.RemoveAt(0);
            // Being on screen counts as read; when nothing has been shown the id is 0 and only the
            // badge is cleared.
            MarkRead(room, _lastShownId);
        }

        private void MarkRead(CommunityRoomItem room, long id)
        {
            room.Unread = 0;
            RecountUnread();
            // The stored position only moves forward, and settings are saved only then: stored 120
            // and id 118 writes nothing.
            if (id <= 0 || (_settings.CommunityLastRead.TryGetValue(room.Code, out var known) && known >= id)) return;
            _settings.CommunityLastRead[room.Code] = id;
            _saveSettings();
        }

        public async Task SendAsync()
        {
            var text = _draft.Trim();
            // A draft of only whitespace is ignored.
            if (text.Length == 0 || Sending || !CanWrite) return;
            var room = _selectedRoom!;
            Sending = true;
            ClearNotice();
            var reply = room.IsSupport
                ? await _service.SupportSendAsync(text)
                : await _service.SendAsync(room.Code, text);
            Sending = false;
            if (!reply.Ok)
            {
                ShowNotice(CommunityService.Explain(reply, Me), reply.Reason == "NOT_VERIFIED");
                return;
            }
            // The draft is cleared only on success, so a failed message can be sent again.
            Draft = "";
            AppendReplyMessage(room, reply);
        }

        // Uploads a diagnostic bundle into the support conversation.
        public async Task<CommunityReply> SendLogAsync(SupportBundle bundle)
        {
            Sending = true;
            var reply = await _service.SupportLogAsync(bundle);
            Sending = false;
            // Support is always slot 0, so the log goes there even when another room is open.
            var support = Rooms[0];
            if (reply.Ok) AppendReplyMessage(support, reply);
            return reply;
        }

        private void AppendReplyMessage(CommunityRoomItem room, CommunityReply reply)
        {
            // Replies for a room not on screen are not shown; that room's badge comes from the
            // next sync.
            if (!ReferenceEquals(room, _selectedRoom)) return;
            var version = _roomVersion;
            // Fetching first keeps order, then the posted message is added only if the fetch did
            // not already include it; the continuation runs on the UI context because it touches
            // Messages.
            _ = FetchNewAsync().ContinueWith(_ =>
            {
                if (version != _roomVersion) return;
                if (reply.Body?["message"] is not System.Text.Json.Nodes.JsonObject message) return;
                var posted = CommunityMessage.From(message);
                if (posted.Id > _lastShownId) AddMessages(room, new[] { posted });
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Start()
        {
            var saved = _settings.CommunityRoom;
            // Support is already selected by the constructor, so only other rooms wait for the
            // first sync.
            if (saved != "soporte") _pendingRoom = saved;
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        public bool PanelOpen
        {
            get => _panelOpen;
            set
            {
                if (!SetProperty(ref _panelOpen, value)) return;
                // Opening polls immediately instead of waiting up to 60 seconds for the next tick.
                if (value) { _timer.Interval = OpenInterval; _ = PollNowAsync(); }
                else _timer.Interval = ClosedInterval;
            }
        }

        private bool _panelOpen;

        public async Task PollNowAsync()
        {
            if (_polling) return;
            _polling = true;
            try
            {
                // Sends each known room's stored last-read id, or 0 for a room never stored.
                var reply = await _service.SyncAsync(LastReadMap());
                if (reply.Ok) { ApplySync(reply.Body!); Status = ""; }
                else Status = reply.IsOffline
                    ? "Sin conexión con la comunidad. Se vuelve a intentar sola."
                    : CommunityService.Explain(reply, Me);
                // Messages are fetched only after a successful sync, so Me and the room list are
                // current.
                if (_panelOpen && reply.Ok) await FetchNewAsync();
            }
            finally { _polling = false; }
        }

        private Dictionary<string, long> LastReadMap()
        {
            var map = new Dictionary<string, long>();
            foreach (var room in Rooms)
                map[room.Code] = _settings.CommunityLastRead.TryGetValue(room.Code, out var last) ? last : 0;
            return map;
        }

        private void ApplySync(System.Text.Json.Nodes.JsonNode body)
        {
            // Read first so UpdateWritable below sees the current ban state.
            Me = CommunityMe.From(body["me"]);

            var markedSeen = false;

            // Known rooms are updated and moved into the server's order; the fixed
            // support slot (0) is never reordered. Unknown rooms are added at
            // their position so a newly created room just appears in order.
            // Codes that no longer come back from the server are removed.
            var seen = new HashSet<string> { "soporte" };
            // Index the next server room should occupy; slot 0 belongs to support.
            var position = 1;
            foreach (var room in (body["rooms"] as System.Text.Json.Nodes.JsonArray
                                  ?? new System.Text.Json.Nodes.JsonArray())
                         .Where(n => n != null)
                         .Select(n => CommunityRoom.From(n!)))
            {
                if (room.Code.Length == 0 || room.Code == "soporte") continue;
                seen.Add(room.Code);
                var existing = Rooms.FirstOrDefault(r => r.Code == room.Code);
                if (existing == null)
                {
                    existing = new CommunityRoomItem(room.Code, room.Name, room.Description, room.Writable);
                    // Math.Min keeps the insert index within the list.
                    Rooms.Insert(Math.Min(position, Rooms.Count), existing);
                }
                else
                {
                    existing.Name = room.Name;
                    existing.Description = room.Description;
                    existing.Writable = room.Writable;
                    var current = Rooms.IndexOf(existing);
                    // Server order A, B with local [support, B, A]: A moves from 2 to 1, then B is
                    // already at 2.
                    if (current != position && position < Rooms.Count) Rooms.Move(current, position);
                }
                existing.LastId = room.LastId;

                // A room announced for the first time is taken as already read. Without
                // this a user who has never opened the window would see a forest of
                // unread badges for every room that ever existed.
                if (!_settings.CommunityLastRead.ContainsKey(room.Code))
                {
                    _settings.CommunityLastRead[room.Code] = room.LastId;
                    markedSeen = true; existing.Unread = 0;
                }
                else existing.Unread = room.Unread;
                position++;
            }
            // ToList takes a snapshot so removing rooms does not disturb the enumeration.
            foreach (var gone in Rooms.Where(r => !seen.Contains(r.Code)).ToList())
            {
                // Moving the selection to support first loads its messages and keeps the selection
                // off a removed room.
                if (ReferenceEquals(gone, _selectedRoom)) SelectedRoom = Rooms[0];
                Rooms.Remove(gone);
            }

            // The rooms array skips support, so its count comes from its own field.
            Rooms[0].Unread = (int)CommunityMessage.Num(body, "support_unread");

            // An open room is read by being on screen, not by its server counter.
            if (_panelOpen) _selectedRoom!.Unread = 0;

            if (markedSeen) _saveSettings();
            RecountUnread();
            UpdateWritable();
            OnPropertyChanged(nameof(RoomTitle));
            OnPropertyChanged(nameof(RoomDescription));

            // The saved room is restored only once, after the first successful sync has filled the
            // list.
            if (_firstSyncDone) return;
            _firstSyncDone = true;
            if (_pendingRoom != null)
            {
                var wanted = Rooms.FirstOrDefault(r => r.Code == _pendingRoom);
                // If the saved room no longer exists, support stays selected.
                if (wanted != null) SelectedRoom = wanted;
            }
            _pendingRoom = null;
        }
    }
}
