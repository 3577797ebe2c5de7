/*
 * Decides which request paths need a bearer token and checks the Authorization header against
 * VELMENIA_TOKEN, which is read once at construction. Protection is on only when that variable is
 * non-blank. Callers ask RequiresAuthentication first, then TryAuthenticate, whose out flag tells
 * an absent or empty token from a wrong one.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Velmenia.WindowsAgent;

public sealed class AgentAuthentication
{
    private const string BearerPrefix = "Bearer ";
    private readonly string? _token;

    public AgentAuthentication()
    {
        _token = Environment.GetEnvironmentVariable("VELMENIA_TOKEN");
        IsEnabled = !string.IsNullOrWhiteSpace(_token);
    }

    public bool IsEnabled { get; }

    public bool RequiresAuthentication(PathString path)
    {
        if (!IsEnabled)
        {
            return false;
        }

        // StartsWithSegments matches whole segments, so /status/x is protected but /statusx is
        // not.
        return path.StartsWithSegments("/status")
            || path.StartsWithSegments("/shares")
            || path.StartsWithSegments("/processes")
            || path.StartsWithSegments("/actions");
    }

    public bool TryAuthenticate(HttpRequest request, out bool missingCredentials)
    {
        missingCredentials = false;
        var authorization = request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization)
            || !authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            missingCredentials = true;
            return false;
        }

        // Trim removes spaces after the prefix, so "Bearer  abc " yields "abc".
        var suppliedToken = authorization[BearerPrefix.Length..].Trim();
        if (suppliedToken.Length == 0)
        {
            missingCredentials = true;
            return false;
        }

        return FixedTimeEquals(suppliedToken, _token ?? "");
    }

    private static bool FixedTimeEquals(string suppliedToken, string expectedToken)
    {
        var supplied = Encoding.UTF8.GetBytes(suppliedToken);
        var expected = Encoding.UTF8.GetBytes(expectedToken);
        // Byte arrays of unequal length return false at once, so only the comparison of
        // same-length arrays takes fixed time.
        return supplied.Length == expected.Length
            && CryptographicOperations.FixedTimeEquals(supplied, expected);
    }
}
