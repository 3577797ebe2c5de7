/*
 * Immutable record of a named, possibly hidden, shared path; byte counts and remark may be null.
 */
namespace Velmenia.WindowsAgent;

public sealed record SharedResourceSnapshot(string Name, string Path, bool IsHidden, long? FreeBytes, long? TotalBytes, string? Remark);
