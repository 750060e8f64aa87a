// Stand-in for the unpublished SecureConnect library: only the members that Daq.Library calls.
// The remote file service cannot be had here, so this client serves the local folder named by the
// environment variable SECURECONNECT_FILE_ROOT: the path "/a/b" is that folder's a/b.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Configuration;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    public interface IFileServiceClient : IDisposable
    {
        Task<FileListResult> ListDirectoryAsync(string path, CancellationToken cancellationToken = default);

        Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default);

        Task<FileOperationResult> DeleteFileAsync(string path, CancellationToken cancellationToken = default);
    }

    public sealed class FileServiceClient : IFileServiceClient
    {
        private const string RootVariable = "SECURECONNECT_FILE_ROOT";

        private readonly string _root;

        private FileServiceClient(string root)
        {
            _root = root;
        }

        public static Task<FileServiceClient> CreateAsync(
            RabbitMQConfig config,
            SecureConnectOptions? options,
            LicenseOptions? licenseOptions,
            CancellationToken cancellationToken = default)
        {
            string? root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new InvalidOperationException($"{RootVariable} is not set.");
            }

            return Task.FromResult(new FileServiceClient(root));
        }

        public Task<FileListResult> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
        {
            var directory = new DirectoryInfo(MapPath(path));
            if (!directory.Exists)
            {
                return Task.FromResult(new FileListResult { Success = false, ErrorMessage = $"Directory not found: {path}" });
            }

            var entries = directory.EnumerateFileSystemInfos()
                .Select(info => new FileEntry
                {
                    Name = info.Name,
                    IsDirectory = info is DirectoryInfo,
                    Size = info is FileInfo file ? file.Length : 0,
                    LastModified = info.LastWriteTimeUtc
                })
                .ToArray();
            return Task.FromResult(new FileListResult { Success = true, Entries = entries });
        }

        public Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default)
        {
            string fullPath = MapPath(path);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException($"File not found: {path}");
            }

            return File.ReadAllBytesAsync(fullPath, cancellationToken);
        }

        public Task<FileOperationResult> DeleteFileAsync(string path, CancellationToken cancellationToken = default)
        {
            string fullPath = MapPath(path);
            if (!File.Exists(fullPath))
            {
                return Task.FromResult(new FileOperationResult { Success = false, ErrorMessage = $"File not found: {path}" });
            }

            File.Delete(fullPath);
            return Task.FromResult(new FileOperationResult { Success = true });
        }

        public void Dispose()
        {
        }

        private string MapPath(string path) => Path.Combine(_root, path.TrimStart('/'));
    }
}
