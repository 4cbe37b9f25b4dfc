using System.Security.Cryptography;
using System.Threading;

namespace Argus.Node.Messaging;

/// <summary>
/// Generates and holds the node's pairing token, and lets the operator rotate it.
///
/// The token starts as a fresh random value at node startup and lives only for the node
/// process; rotating it generates a new random value, so anything that paired with the old
/// one stops authenticating.
/// </summary>
public interface IPairingTokenProvider
{
    /// <summary>The current token.</summary>
    string Current { get; }

    /// <summary>Generates a new token, invalidating the previous one; returns the new token.</summary>
    string Rotate();

    /// <summary>Raised (after the token has changed) whenever <see cref="Rotate"/> runs.</summary>
    event EventHandler Rotated;
}

/// <summary>
/// The lock guards only the token field; rotation subscribers run outside it.
/// </summary>
public sealed class PairingTokenProvider : IPairingTokenProvider
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Initialised once per instance, so with the singleton registration the token lasts exactly as
    /// long as the process.
    /// </summary>
    private string _current = Generate();

    public string Current
    {
        get { lock (_gate) return _current; }
    }

    public event EventHandler? Rotated;

    public string Rotate()
    {
        string token;
        // Writing and reading back under the same lock makes the returned token the one this call
        // generated, even if another rotation runs concurrently.
        lock (_gate)
        {
            _current = Generate();
            token = _current;
        }

        // Raised outside the lock so a handler that reads Current or rotates again cannot deadlock
        // against this call.
        Rotated?.Invoke(this, EventArgs.Empty);

        return token;
    }

    /// <summary>
    /// 16 random bytes give 22 Base64 characters once padding is trimmed; '+' and '/' are swapped
    /// for '-' and '_' so the token is URL- and filename-safe.
    /// </summary>
    private static string Generate()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
