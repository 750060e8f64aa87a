using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Services
{
    /// <summary>
    /// Generic record-transfer adapter used when a station should not establish its own
    /// device-specific SSH session, such as Node follower stations using an AMQP bridge.
    ///
    /// Paths are device-relative archive paths, for example:
    /// VistaPreprocessor/YYYY-MM-DD.dat or Prediction/YYYY-MM-DD/file.dat
    /// </summary>
    public interface IRecordTransferClient : IDisposable
    {
        /// <summary>
        /// path is device-relative, as in the examples above.
        /// </summary>
        Task<IReadOnlyList<RecordTransferEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default);

        Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns false when the file was not deleted, rather than throwing.
        /// </summary>
        Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default);
    }
}
