namespace SolneRel.Core;

/// <summary>
/// State of a small file that is read wholly before use.
/// </summary>
public enum SmallFileState { Missing, Readable, Unreadable }
