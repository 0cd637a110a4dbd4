namespace ObvoTor.SuperPack.Core.Notifications;

/// <summary>
/// Severity of one note. The order is the severity order.
/// </summary>
public enum NoteLevel { Info, Warning, Danger }
