namespace ObvoTor.SuperPack.Core.Search;

/// <summary>
/// What a search hit goes to.
/// </summary>
public enum SearchKind { Screen, Tweak, Boost, Game }
