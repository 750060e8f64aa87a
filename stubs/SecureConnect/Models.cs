// Stand-in for the unpublished SecureConnect library: only the members that Daq.Library calls.
using System;
using System.Collections.Generic;

namespace SecureConnect.Models
{
    /// <summary>
    /// Broker endpoint and token, as a licence file or a licence provider gives them.
    /// </summary>
    public class LicensePayload
    {
        public string ServerAddress { get; set; } = string.Empty;
        public int Port { get; set; }
        public string VirtualHost { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }

    public class FileOperationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class FileListResult : FileOperationResult
    {
        public IReadOnlyList<FileEntry> Entries { get; set; } = Array.Empty<FileEntry>();
    }

    public class FileEntry
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }
}
