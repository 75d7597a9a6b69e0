using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Builds deterministic, non-reversible unique identifiers for floating license sessions.
/// </summary>
public static class FloatingLicenseUserIdentity
{
    /// <summary>
    /// Builds a versioned identifier that does not expose the hardware ID or instance identifier.
    /// </summary>
    /// <param name="instanceId">Numeric instance identifier.</param>
    /// <param name="hardwareId">Protected hardware identifier.</param>
    /// <param name="perAppInstance">Indicates per application instance counting.</param>
    /// <param name="perMachine">Indicates per computer counting.</param>
    /// <returns>An opaque SHA-256 session identity.</returns>
    public static string BuildCurrent(ulong instanceId, string hardwareId, bool perAppInstance, bool perMachine)
    {
        bool includeInstance = perAppInstance || (!perAppInstance && !perMachine);
        byte[] hardwareBytes = perMachine ? Encoding.UTF8.GetBytes(hardwareId ?? string.Empty) : new byte[0];
        byte[] instanceBytes = includeInstance ? BitConverter.GetBytes(instanceId) : new byte[0];
        byte[] payload = new byte[5 + hardwareBytes.Length + instanceBytes.Length];
        payload[0] = (byte)((perMachine ? 1 : 0) | (includeInstance ? 2 : 0));
        Array.Copy(BitConverter.GetBytes(hardwareBytes.Length), 0, payload, 1, 4);
        Array.Copy(hardwareBytes, 0, payload, 5, hardwareBytes.Length);
        Array.Copy(instanceBytes, 0, payload, 5 + hardwareBytes.Length, instanceBytes.Length);

        try
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return "v2:" + Convert.ToBase64String(sha256.ComputeHash(payload));
            }
        }
        finally
        {
            Array.Clear(payload, 0, payload.Length);
            Array.Clear(hardwareBytes, 0, hardwareBytes.Length);
            Array.Clear(instanceBytes, 0, instanceBytes.Length);
        }
    }

    /// <summary>
    /// Builds the legacy compatibility identifier.
    /// </summary>
    /// <param name="instanceId">Numeric instance identifier.</param>
    /// <param name="hardwareId">Protected hardware identifier.</param>
    /// <param name="perAppInstance">Indicates per application instance counting.</param>
    /// <param name="perMachine">Indicates per computer counting.</param>
    /// <returns>The legacy unique identifier.</returns>
    public static string BuildLegacy(ulong instanceId, string hardwareId, bool perAppInstance, bool perMachine)
    {
        string uniqueInstanceID = string.Empty;
        if (perMachine)
        {
            uniqueInstanceID += hardwareId;
        }

        if (perAppInstance)
        {
            uniqueInstanceID += instanceId.ToString(CultureInfo.InvariantCulture);
        }

        if (!perAppInstance && !perMachine)
        {
            uniqueInstanceID = instanceId.ToString(CultureInfo.InvariantCulture);
        }

        return uniqueInstanceID;
    }
}
