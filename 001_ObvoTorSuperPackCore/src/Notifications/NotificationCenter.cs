using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Notifications;

/// <summary>Gaveta de notificações do SuperPack:
/// - nada se perde quando a janela está fechada (tudo é gravado em arquivo);
/// - o mesmo aviso (mesmo título) só repete depois que passar o tempo configurado.
/// Tempo injetável: os testes avançam o relógio sem esperar.</summary>
public sealed class NotificationCenter
{
    public const int MaxNotes = 50;
    private readonly NotificationStore _store;
    private readonly Func<DateTime> _clock;
    private List<AppNote> _notes;

    /// <summary>Disparado (em qualquer thread) quando a gaveta ou a leitura mudam.</summary>
    public event Action? Changed;

    private readonly object _gate = new();   // Add/MarkRead/... podem ser chamados de threads
                                             // diferentes: sem trava, colidem sobre a mesma
                                             // lista/arquivo.
    public NotificationCenter(NotificationStore? store = null, Func<DateTime>? clock = null)
    {
        _store = store ?? new NotificationStore();
        _clock = clock ?? (() => DateTime.Now);
        // Only the 50 newest saved notes are kept, newest first, which matches the order Add
        // inserts in.
        _notes = _store.Load().OrderByDescending(n => n.At).Take(MaxNotes).ToList();
    }

    public IReadOnlyList<AppNote> Items { get { lock (_gate) return _notes.ToList(); } }   // mais novo primeiro (cópia, sem corrida)
    public int Unread { get { lock (_gate) return _notes.Count(n => !n.Read); } }

    /// <summary>Registra na gaveta. Devolve false se a mesma notificação
    /// (mesmo título) já foi registrada há menos de <paramref name="dedupeMinutes"/> minutos.</summary>
    public bool Add(NoteLevel level, string title, string message, string action = "", int dedupeMinutes = 5)
    {
        DateTime now;
        lock (_gate)
        {
            now = _clock();
            // Dedupe looks only at the title; a zero or negative dedupeMinutes turns it off.
            // Because the check uses note times, a note dated in the future also blocks repeats.
            if (dedupeMinutes > 0 && _notes.Any(n => n.Title == title && (now - n.At).TotalMinutes < dedupeMinutes))
                return false;
            _notes.Insert(0, new AppNote { At = now, Level = level, Title = title, Message = message, Action = action });
            // Trims the oldest notes beyond 50; they disappear from the file at the same save.
            if (_notes.Count > MaxNotes) _notes.RemoveRange(MaxNotes, _notes.Count - MaxNotes);
            // Saving happens under the lock so two threads cannot write the file at once.
            _store.Save(_notes);
        }
        // Changed is raised outside the lock so a handler that reads Items cannot deadlock.
        RaiseChanged();
        return true;
    }

    public void MarkRead(string id)
    {
        lock (_gate)
        {
            var n = _notes.FirstOrDefault(x => x.Id == id);
            if (n == null || n.Read) return;   // idempotente: não regrava o arquivo
            n.Read = true;
            _store.Save(_notes);
        }
        RaiseChanged();
    }

    public void MarkAllRead()
    {
        lock (_gate)
        {
            if (_notes.All(n => n.Read)) return;   // tocada repetida: não regrava o arquivo
            foreach (var n in _notes) n.Read = true;
            _store.Save(_notes);
        }
        RaiseChanged();
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_notes.Count == 0) return;   // nada a limpar
            _notes.Clear();
            _store.Save(_notes);
        }
        RaiseChanged();
    }

    private void RaiseChanged() { try { Changed?.Invoke(); } catch { /* interface não é crítica */ } }

    /// <summary>Texto amigável de quando foi: agora / há X min / há X h / ontem / dd/MM.</summary>
    public static string When(DateTime at, DateTime now)
    {
        var span = now - at;
        if (span.TotalSeconds < 60) return "agora";
        if (span.TotalMinutes < 60) return "há " + (int)span.TotalMinutes + " min";
        // "há X h" applies only on the same calendar day; for example 23:00 yesterday seen at
        // 01:00 shows "ontem", not "há 2 h".
        if (span.TotalHours < 24 && at.Date == now.Date) return "há " + (int)span.TotalHours + " h";
        if (at.Date == now.Date.AddDays(-1)) return "ontem";
        // Anything older than yesterday shows day and month without the year.
        return at.ToString("dd/MM");
    }
}
