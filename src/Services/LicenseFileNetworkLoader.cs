using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using SecureConnect.Models;
using Daq.Library.Models;

namespace Daq.Library.Services;

/// <summary>
/// Loads network settings from a license file asynchronous and synchronous.
/// </summary>
/// <remarks>
/// <para><strong>License File Format:</strong></para>
/// <para>
/// The license file must be a JSON file with the following structure:
/// </para>
/// <code>
/// {
///   "RoutingKey": "DAQ-SERVER-001",
///   "ServerAddress": "192.168.1.105",
///   "Port": 5672,
///   "VirtualHost": "seismic-lan",
///   "Token": "jwt token here",
///   "Metadata": {
///     "ExpiresAt": "2026-12-31T23:59:59Z",
///     "Issuer": "Seismic License Authority"
///   }
/// }
/// </code>
/// <para><strong>JSON Parsing Details:</strong></para>
/// <list type="bullet">
/// <item>
/// <description>
/// Uses <see cref="System.Text.Json.JsonSerializer"/> with case-insensitive property matching.
/// </description>
/// </item>
/// <item>
/// <description>
/// Properties are mapped to <see cref="SecureConnect.Models.LicensePayload"/> class.
/// </description>
/// </item>
/// <item>
/// <description>
/// Required fields: ServerAddress (hostname/IP), Port (1-65535), VirtualHost, Token.
/// </description>
/// </item>
/// <item>
/// <description>
/// Optional Metadata section may contain ExpiresAt and Issuer information.
/// </description>
/// </item>
/// <item>
/// <description>
/// The Token field typically contains a JWT token for RabbitMQ authentication.
/// </description>
/// </item>
/// </list>
/// <para><strong>Security Considerations:</strong></para>
/// <para>
/// - Keep license files in a secure location with restricted file permissions.
/// - Do not commit license files to version control systems.
/// - Tokens should be rotated periodically according to security policy.
/// </para>
/// </remarks>
public static class LicenseFileNetworkLoader
{
    /// <summary>
    /// Loads network settings from a license file (JSON format).
    /// </summary>
    /// <param name="licenseFilePath">Path to the license file. Can be absolute or relative to the executable.</param>
    /// <param name="networkSettings">Network settings object to populate.</param>
    /// <exception cref="ArgumentException">Thrown when licenseFilePath is null or empty.</exception>
    /// <exception cref="ArgumentNullException">Thrown when networkSettings is null.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the license file does not exist.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the license file is empty or invalid JSON.</exception>
    /// <remarks>
    /// JSON parsing behavior:
    /// - Uses System.Text.Json.JsonSerializer with case-insensitive property matching.
    /// - Properties are mapped to the LicensePayload class from SecureConnect library.
    /// - Required fields: ServerAddress, Port, VirtualHost, Token.
    /// - Optional: Metadata section with ExpiresAt and Issuer.
    /// </remarks>
    public static void LoadFromLicenseFile(string licenseFilePath, NetworkSettings networkSettings)
    {
        if (string.IsNullOrWhiteSpace(licenseFilePath))
        {
            throw new ArgumentException("License file path cannot be null or empty.", nameof(licenseFilePath));
        }

        if (networkSettings == null)
        {
            throw new ArgumentNullException(nameof(networkSettings));
        }

        // A relative path is resolved against the application base directory, not the current
        // working directory, so the result does not depend on where the process was started from.
        string absolutePath = Path.IsPathRooted(licenseFilePath)
            ? licenseFilePath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, licenseFilePath);

        // The existence check runs before the try block, so a missing file surfaces as
        // FileNotFoundException and is not wrapped as a read failure.
        if (!File.Exists(absolutePath))
        {
            throw new FileNotFoundException($"License file not found: {absolutePath}");
        }

        try
        {
            string json = File.ReadAllText(absolutePath);
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // A file whose entire content is the JSON literal null deserializes to null and is
            // rejected here; malformed or empty text throws JsonException instead.
            LicensePayload? payload = JsonSerializer.Deserialize<LicensePayload>(json, options);
            if (payload == null)
            {
                throw new InvalidOperationException("License file is empty or contains invalid JSON.");
            }

            ApplyLicensePayload(payload, networkSettings);
        }
        catch (JsonException ex)
        {
            // JsonException is converted first so callers see only InvalidOperationException for
            // bad content, with the resolved path in the message.
            throw new InvalidOperationException($"License file contains invalid JSON: {absolutePath}", ex);
        }
        catch (Exception ex) when (ex is not ArgumentException and not FileNotFoundException and not InvalidOperationException)
        {
            // The filter lets the method's own documented exceptions pass through unchanged; only
            // other failures, such as IO or access errors during the read, are wrapped.
            throw new InvalidOperationException($"Failed to read license file: {absolutePath}", ex);
        }
    }

    /// <summary>
    /// Asynchronously loads network settings from a license file (JSON format).
    /// </summary>
    /// <param name="licenseFilePath">Path to the license file. Can be absolute or relative to the executable.</param>
    /// <param name="networkSettings">Network settings object to populate.</param>
    /// <returns>
    /// Task representing the asynchronous operation to load license file.
    /// Returns nothing (void task) on success.
    /// </returns>
    /// <exception cref="ArgumentException">Thrown when licenseFilePath is null or empty.</exception>
    /// <exception cref="ArgumentNullException">Thrown when networkSettings is null.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the license file does not exist.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the license file is empty or invalid JSON.</exception>
    /// <remarks>
    /// JSON parsing behavior:
    /// - Uses System.Text.Json.JsonSerializer with case-insensitive property matching.
    /// - Properties are mapped to the LicensePayload class from SecureConnect library.
    /// - Required fields: ServerAddress, Port, VirtualHost, Token.
    /// - Optional: Metadata section with ExpiresAt and Issuer.
    /// </remarks>
    public static async Task LoadFromLicenseFileAsync(string licenseFilePath, NetworkSettings networkSettings)
    {
        if (string.IsNullOrWhiteSpace(licenseFilePath))
        {
            throw new ArgumentException("License file path cannot be null or empty.", nameof(licenseFilePath));
        }

        if (networkSettings == null)
        {
            throw new ArgumentNullException(nameof(networkSettings));
        }

        // Same resolution rules as the synchronous loader; the two methods must stay in step
        // because each documents identical behaviour.
        string absolutePath = Path.IsPathRooted(licenseFilePath)
            ? licenseFilePath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, licenseFilePath);

        if (!File.Exists(absolutePath))
        {
            throw new FileNotFoundException($"License file not found: {absolutePath}");
        }

        try
        {
            // Only the file read is moved to the thread pool; parsing and validation still run on
            // the continuation.
            string json = await Task.Run(() => File.ReadAllText(absolutePath)).ConfigureAwait(false);
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Deserialization and the null check mirror the synchronous path, so an empty payload
            // and malformed JSON both end as InvalidOperationException.
            LicensePayload? payload = JsonSerializer.Deserialize<LicensePayload>(json, options);
            if (payload == null)
            {
                throw new InvalidOperationException("License file is empty or contains invalid JSON.");
            }

            ApplyLicensePayload(payload, networkSettings);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"License file contains invalid JSON: {absolutePath}", ex);
        }
        catch (Exception ex) when (ex is not ArgumentException and not FileNotFoundException and not InvalidOperationException)
        {
            throw new InvalidOperationException($"Failed to read license file: {absolutePath}", ex);
        }
    }

    /// <summary>
    /// Every field is validated before any setting is written, so a failing file never leaves the
    /// settings partly updated.
    /// </summary>
    private static void ApplyLicensePayload(LicensePayload payload, NetworkSettings networkSettings)
    {
        // Validate required fields
        if (string.IsNullOrWhiteSpace(payload.ServerAddress))
        {
            throw new InvalidOperationException("License file is missing 'ServerAddress' field.");
        }

        // Ports outside 1 to 65535 are rejected, including zero, which is what a missing Port
        // property deserializes to.
        if (payload.Port <= 0 || payload.Port > 65535)
        {
            throw new InvalidOperationException($"License file contains invalid port: {payload.Port}");
        }

        if (string.IsNullOrWhiteSpace(payload.VirtualHost))
        {
            throw new InvalidOperationException("License file is missing 'VirtualHost' field.");
        }

        if (string.IsNullOrWhiteSpace(payload.Token))
        {
            throw new InvalidOperationException("License file is missing 'Token' field.");
        }

        // Apply to network settings
        networkSettings.RabbitMqHost = payload.ServerAddress;
        networkSettings.RabbitMqPort = payload.Port;
        networkSettings.RabbitMqVirtualHost = payload.VirtualHost;

        // For license files, the Token is used as the password for AMQP PLAIN authentication
        // and the username is cleared.
        networkSettings.RabbitMqPassword = payload.Token;
        // The username is cleared on purpose so that a username loaded earlier is not sent
        // together with the token.
        networkSettings.RabbitMqUsername = string.Empty;
    }
}
