/*
 * Lists, downloads and deletes files on a remote file service through SecureConnect, and defines
 * the entry and option types around it. Every public operation resolves the caller's path against
 * a base path first, then gets a shared file-service client that is created once, lazily, under a
 * semaphore. Failures that are not already IOException are wrapped in one, so callers see a single
 * exception type for transport and server errors. The adapter class builds license options whose
 * callback asks a JWT provider for a fresh token and pairs it with the host, port and virtual host
 * from a RabbitMQ config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Daq.Library.Models;
using SecureConnect.Client;
using SecureConnect.Configuration;
using SecureConnect.Models;

namespace Daq.Library.Services;

/// <summary>
/// Represents a single entry returned by the record-transfer backend.
/// </summary>
public sealed class RecordTransferEntry
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Absolute path built from the resolved directory and the entry name, so it already includes
    /// the base path.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public bool IsDirectory { get; set; }

    /// <summary>
    /// Null for directories even when the server reports a size.
    /// </summary>
    public long? Size { get; set; }

    /// <summary>
    /// Null when the server sends the default DateTime. Otherwise the value is only relabelled as
    /// UTC, not converted.
    /// </summary>
    public DateTime? LastModifiedUtc { get; set; }
}

/// <summary>
/// Optional endpoint settings used when record-transfer consumes <see cref="NetworkSettings"/>.
/// </summary>
public sealed class RecordTransferOptions
{
    /// <summary>
    /// Optional FTP host override for hybrid deployments.
    /// </summary>
    public string? FtpHostOverride { get; set; }

    /// <summary>
    /// Optional FTP username override.
    /// </summary>
    public string? FtpUserName { get; set; }

    /// <summary>
    /// Optional FTP password override.
    /// </summary>
    public string? FtpPassword { get; set; }

    /// <summary>
    /// Optional FTP root path override.
    /// </summary>
    public string? FtpRootPath { get; set; }

    /// <summary>
    /// Optional FTP port override.
    /// </summary>
    public int FtpPort { get; set; } = 21;

    public string? RemoteQueueName { get; set; }

    public string? RemoteBasePath { get; set; }

    public bool ApplyRemoteTlsOverrides { get; set; }

    /// <summary>
    /// Optional AMQP auth strategy override. When omitted, configuration-driven defaults apply.
    /// </summary>
    public RabbitMqAuthMode? RemoteAuthModeOverride { get; set; }

    /// <summary>
    /// Optional runtime JWT provider override for remote server connections.
    /// </summary>
    public ISecureConnectJwtProvider? RemoteJwtProviderOverride { get; set; }
}

/// <summary>
/// Adapts a JWT provider to SecureConnect license-file semantics.
/// </summary>
internal static class SecureConnectJwtLicenseAdapter
{
    /// <summary>
    /// The callback runs each time SecureConnect asks for a license, so every call fetches a new
    /// token. The config's host, port and virtual host are read at that moment too, not when the
    /// options are built.
    /// </summary>
    public static LicenseOptions CreateLicenseOptions(RabbitMQConfig rabbitMqConfig, ISecureConnectJwtProvider jwtProvider)
    {
        if (rabbitMqConfig == null)
        {
            throw new ArgumentNullException(nameof(rabbitMqConfig));
        }

        if (jwtProvider == null)
        {
            throw new ArgumentNullException(nameof(jwtProvider));
        }

        return new LicenseOptions
        {
            Provider = new CallbackLicenseProvider(async cancellationToken =>
            {
                string token = await jwtProvider.GetTokenAsync(cancellationToken).ConfigureAwait(false);
                // Whitespace-only tokens are rejected here rather than sent as an empty password.
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("JWT provider returned an empty token.");
                }

                return new LicensePayload
                {
                    ServerAddress = rabbitMqConfig.HostName,
                    Port = rabbitMqConfig.Port,
                    VirtualHost = rabbitMqConfig.VirtualHost,
                    Token = token.Trim()
                };
            })
        };
    }
}

/// <summary>
/// Record-transfer client backed by SecureConnect's unified AMQP RPC channel.
/// </summary>
public sealed class SecureConnectRecordTransferClient : IRecordTransferClient
{
    /// <summary>
    /// Called at most once successfully. The result is cached in _fileServiceClient.
    /// </summary>
    private readonly Func<CancellationToken, Task<IFileServiceClient>> _fileServiceClientFactory;
    /// <summary>
    /// Serializes client creation so concurrent first calls do not build two clients.
    /// </summary>
    private readonly SemaphoreSlim _fileServiceClientGate = new(1, 1);
    private IFileServiceClient? _fileServiceClient;
    /// <summary>
    /// Checked after the factory returns, so a Dispose that races with creation still disposes the
    /// new client.
    /// </summary>
    private bool _disposed;
    private readonly string _basePath;

    public SecureConnectRecordTransferClient(RabbitMQConfig rabbitMqConfig, string basePath = "/", SecureConnectOptions? options = null)
        : this(
            async cancellationToken =>
            {
                // Because this runs inside the factory, a null config is reported on the first
                // operation, not in the constructor. It comes out as ArgumentNullException, since
                // the client is fetched outside each operation's try block.
                RabbitMQConfig config = rabbitMqConfig ?? throw new ArgumentNullException(nameof(rabbitMqConfig));
                return await FileServiceClient.CreateAsync(config, options, licenseOptions: null, cancellationToken)
                    .ConfigureAwait(false);
            },
            basePath)
    {
    }

    internal SecureConnectRecordTransferClient(Func<CancellationToken, Task<IFileServiceClient>> fileServiceClientFactory, string basePath = "/")
    {
        _fileServiceClientFactory = fileServiceClientFactory ?? throw new ArgumentNullException(nameof(fileServiceClientFactory));
        // Normalized once here, so an invalid base path ('..' or a drive letter) fails at
        // construction.
        _basePath = NormalizeAbsolutePath(basePath);
    }

    public SecureConnectRecordTransferClient(IFileServiceClient fileServiceClient, string basePath = "/")
        : this(
            _ => Task.FromResult(fileServiceClient ?? throw new ArgumentNullException(nameof(fileServiceClient))),
            basePath)
    {
    }

    /// <summary>
    /// The path is resolved before any connection is made, so a bad path throws ArgumentException
    /// without creating the client.
    /// </summary>
    public async Task<IReadOnlyList<RecordTransferEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        string resolvedPath = ResolvePath(path);
        IFileServiceClient client = await GetFileServiceClientAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FileListResult result = await client
                .ListDirectoryAsync(resolvedPath, cancellationToken)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                // Thrown as IOException so the catch filter below lets it pass unwrapped.
                throw new IOException($"SecureConnect list failed for '{resolvedPath}': {result.ErrorMessage ?? "Unknown error"}");
            }

            // Example: resolved "/data" with entry "a.bin" gives Path "/data/a.bin".
            return result.Entries
                .Select(entry => new RecordTransferEntry
                {
                    Name = entry.Name,
                    Path = CombineAbsolutePath(resolvedPath, entry.Name),
                    IsDirectory = entry.IsDirectory,
                    Size = entry.IsDirectory ? null : entry.Size,
                    LastModifiedUtc = entry.LastModified == default
                        ? null
                        : DateTime.SpecifyKind(entry.LastModified, DateTimeKind.Utc)
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException($"SecureConnect list failed for '{resolvedPath}': {ex.Message}", ex);
        }
    }

    public async Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        string resolvedPath = ResolvePath(path);
        IFileServiceClient client = await GetFileServiceClientAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await client.DownloadFileAsync(resolvedPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException($"SecureConnect download failed for '{resolvedPath}': {ex.Message}", ex);
        }
    }

    public async Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        string resolvedPath = ResolvePath(path);
        IFileServiceClient client = await GetFileServiceClientAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FileOperationResult result = await client.DeleteFileAsync(resolvedPath, cancellationToken).ConfigureAwait(false);
            // A server-side failure comes back as false here rather than as an exception, unlike
            // listing.
            return result.Success;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException($"SecureConnect delete failed for '{resolvedPath}': {ex.Message}", ex);
        }
    }

    public void Dispose()
    {
        // The flag is set before disposing, so a creation still in progress sees it and disposes
        // its own client.
        _disposed = true;
        _fileServiceClient?.Dispose();
        _fileServiceClientGate.Dispose();
    }

    private async Task<IFileServiceClient> GetFileServiceClientAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once a client is cached.
        if (_fileServiceClient != null)
        {
            return _fileServiceClient;
        }

        await _fileServiceClientGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Checked again under the lock because another caller may have finished creating the
            // client while this one waited.
            if (_fileServiceClient != null)
            {
                return _fileServiceClient;
            }

            var client = await _fileServiceClientFactory(cancellationToken).ConfigureAwait(false);
            // Example: Dispose runs while the factory is awaited. The new client is disposed here,
            // and the caller gets ObjectDisposedException instead of a client that nothing would
            // release.
            if (_disposed)
            {
                client.Dispose();
                throw new ObjectDisposedException(nameof(SecureConnectRecordTransferClient));
            }

            _fileServiceClient = client;
            return _fileServiceClient;
        }
        finally
        {
            _fileServiceClientGate.Release();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SecureConnectRecordTransferClient));
        }
    }

    private string ResolvePath(string path)
    {
        string normalizedInputPath = NormalizeAbsolutePath(path);
        // With the root base, every normalized path is used as is.
        if (_basePath == "/")
        {
            return normalizedInputPath;
        }

        // The root of the caller's view maps to the base directory itself.
        if (normalizedInputPath == "/")
        {
            return _basePath;
        }

        // Paths already under the base are kept as they are, so "/data/x" with base "/data" is not
        // doubled to "/data/data/x". The match is case-sensitive, as the server's paths may be.
        if (string.Equals(normalizedInputPath, _basePath, StringComparison.Ordinal) ||
            normalizedInputPath.StartsWith(_basePath + "/", StringComparison.Ordinal))
        {
            return normalizedInputPath;
        }

        // Example: base "/data", input "logs/a.bin" normalizes to "/logs/a.bin" and becomes
        // "/data/logs/a.bin".
        return _basePath + "/" + normalizedInputPath.TrimStart('/');
    }

    private static string NormalizeAbsolutePath(string path)
    {
        // Null, empty or blank input means the root.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        // Example: " \a\b\ " becomes "a/b" and then "/a/b". The check below rejects any path
        // containing two consecutive dots, including a name such as "x..y".
        string normalized = path.Trim().Replace('\\', '/').Trim('/');
        if (normalized.AsSpan().Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("Path cannot contain '..'.", nameof(path));
        }

        // Runs after the leading slashes are trimmed, so both "C:/x" and "/C:/x" are rejected.
        if (normalized.Length >= 2 && normalized[1] == ':')
        {
            throw new ArgumentException("Absolute drive paths are not allowed.", nameof(path));
        }

        return normalized.Length == 0 ? "/" : "/" + normalized;
    }

    private static string CombineAbsolutePath(string parent, string child)
    {
        string parentNormalized = NormalizeAbsolutePath(parent);
        // The child is only trimmed and given forward slashes. Example: parent "/" with child
        // "a.bin" gives "/a.bin", and parent "/data" gives "/data/a.bin".
        string childNormalized = child.Trim().Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(childNormalized))
        {
            return parentNormalized;
        }

        return parentNormalized == "/" ? "/" + childNormalized : parentNormalized + "/" + childNormalized;
    }
}
