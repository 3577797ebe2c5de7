/*
 * Power action request with an optional delay and batch path; Force defaults to false.
 */
namespace Velmenia.WindowsAgent;

public sealed record PowerActionRequest(int? DelaySeconds, string? BatchPath, bool Force = false);
