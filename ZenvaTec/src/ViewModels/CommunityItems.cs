using System.Windows;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

/// <summary>One room as it appears in the sidebar.</summary>
public sealed class CommunityRoomItem : ViewModelBase
{
    /// <summary>The support room's code: a reserved room the server speaks for, shown as
    /// a fixed "Soporte" entry at the top of the list.</summary>
    public const string SupportCode = "soporte";

    public CommunityRoomItem(string code, string name, string description, bool writable)
    {
        Code = code;
        _name = name;
        _description = description;
        _writable = writable;
    }

    public string Code { get; }
    /// <summary>
    /// Exact, case-sensitive comparison with the reserved code.
    /// </summary>
    public bool IsSupport => Code == SupportCode;

    private string _name;
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    private string _description;
    public string Description { get => _description; set => SetProperty(ref _description, value); }

    /// <summary>True when anyone may post here. A read-only room shows its messages and
    /// no composer — that is the News room's whole point.</summary>
    private bool _writable;
    public bool Writable { get => _writable; set => SetProperty(ref _writable, value); }

    /// <summary>The last message id this account has read here; anything after it is new.</summary>
    public long LastId { get; set; }

    private int _unread;

    /// <summary>Messages newer than the last one read — the badge beside the room's name.
    /// Shown as "99+" above 99.</summary>
    public int Unread
    {
        get => _unread;
        set
        {
            // Negative counts are stored as 0. When the value is unchanged, the dependent
            // properties are not raised.
            if (!SetProperty(ref _unread, Math.Max(0, value))) return;
            OnPropertyChanged(nameof(UnreadText));
            OnPropertyChanged(nameof(HasUnread));
        }
    }

    public bool HasUnread => _unread > 0;
    /// <summary>
    /// For example, 99 shows "99" and 150 shows "99+".
    /// </summary>
    public string UnreadText => _unread <= 99 ? _unread.ToString() : "99+";
}

/// <summary>One message as drawn: stable Id-keyed renderables.</summary>
public sealed class CommunityMessageItem
{
    public CommunityMessageItem(CommunityMessage message, bool inSupport)
    {
        Message = message;
        InSupport = inSupport;
    }

    public CommunityMessage Message { get; }

    /// <summary>True in the support thread.</summary>
    public bool InSupport { get; }

    public long Id => Message.Id;
    /// <summary>
    /// Your own messages show "Tú" instead of the author's line.
    /// </summary>
    public string AuthorLine => Message.Mine ? "Tú" : Message.Author.Line;

    /// <summary>True for your own messages.</summary>
    public bool IsMine => Message.Mine;

    /// <summary>A staff message is announced in red and stands apart.</summary>
    public bool IsStaff => Message.Author.Staff;

    public bool IsDeleted => Message.Deleted;

    /// <summary>The line shown in the message's place after a moderator's delete.</summary>
    public string Text => Message.Deleted ? "Mensaje borrado por un moderador." : Message.Text;

    /// <summary>"15:04" for today's messages, "5 ene 15:04" for older ones.</summary>
    public string TimeText
    {
        get
        {
            var when = Message.CreatedAt.ToLocalTime();
            // Compared in local time, so a message from late yesterday shows its date. The month
            // abbreviation follows the current culture.
            return when.Date == DateTime.Today ? when.ToString("HH:mm") : when.ToString("d MMM HH:mm");
        }
    }

    /// <summary>Whether the message may be reported: not your own, not staff's, not
    /// deleted, and never in the support thread.</summary>
    public bool CanReport => !IsMine && !IsStaff && !IsDeleted && !InSupport;
}
