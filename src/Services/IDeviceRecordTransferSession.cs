using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Services
{
    /// <summary>
    /// Device-specific transport boundary for the shared record transfer workflow.
    /// Controllers own DAT archive state evaluation and logging; SSH adapters only
    /// handle connection setup, command execution, and byte movement.
    /// </summary>
    public interface IDeviceRecordTransferSession : IDisposable
    {
        /// <summary>
        /// With datOnly left at true, only DAT files are listed.
        /// </summary>
        Task<IReadOnlyList<RecordTransferEntry>> ListDirectoryAsync(string directoryPath, bool datOnly = true, CancellationToken cancellationToken = default);

        Task<byte[]> DownloadFileAsync(string filePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns false when the file was not deleted, rather than throwing.
        /// </summary>
        Task<bool> DeleteFileAsync(string filePath, CancellationToken cancellationToken = default);
    }
}
