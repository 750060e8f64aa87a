using System;

namespace Daq.Library.Controllers
{
    /// <summary>
    /// Describes high-level record transfer operation state changes.
    /// </summary>
    public sealed class RecordTransferStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Zero-based device number associated with transfer progress.
        /// </summary>
        public uint DeviceNumber { get; set; }

        /// <summary>
        /// Transfer operation category.
        /// </summary>
        public RecordTransferOperation Operation { get; set; }

        /// <summary>
        /// Transfer stage.
        /// </summary>
        public RecordTransferStage Stage { get; set; }

        /// <summary>
        /// Optional path associated with an operation.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Optional item count used for retrieval progress.
        /// </summary>
        public int? ItemCount { get; set; }

        /// <summary>
        /// Optional detail message.
        /// </summary>
        public string? Message { get; set; }
    }
}
