namespace Argus.Core.Messaging;

/// <summary>
/// The tenant decides which MQTT topics a node talks on, so that two instances never see each
/// other's traffic. One broker, many tenants.
///
/// The tenant is read from configuration (<c>Argus:Node:TenantId</c> on the node,
/// <c>Argus:Hub:TenantId</c> on the hub); there is deliberately no hard-coded default, because an
/// instance that quietly falls back to someone else's topics is worse than one that refuses to start.
/// </summary>
public static class ArgusTenant
{
    /// <summary>Prefix of every application key.</summary>
    public const string KeyPrefix = "argus.";

    /// <summary>The application key for a tenant.</summary>
    public static string ApplicationKeyFor(string tenantId)
    {
        // Normalise can empty a non-blank id, such as "---", so the check comes after it rather
        // than before.
        var tenant = Normalise(tenantId);
        if (tenant.Length == 0)
        {
            throw new ArgumentException(
                "A tenant id is required — it decides which MQTT topics this instance uses. "
                + "Set Argus:Node:TenantId (node) or Argus:Hub:TenantId (hub).", nameof(tenantId));
        }

        // "My Site" becomes "my-site", giving "argus.my-site".
        return KeyPrefix + tenant;
    }

    /// <summary>
    /// Lower-cases and replaces anything that is not safe in an MQTT topic level. An empty result means
    /// "not configured".
    /// </summary>
    public static string Normalise(string? tenantId)
    {
        // Null, empty and whitespace-only ids all count as "not configured".
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return "";
        }

        // Trim('-') runs after the swap, so "@home!" becomes "home" rather than "-home-".
        return new string(
                tenantId.Trim().ToLowerInvariant()
                    .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-')
                    .ToArray())
            .Trim('-');
    }
}
