/*
 * Names five record-transfer actions; ListFiles, value zero, is the default.
 */
namespace Daq.Library.Controllers
{
    public enum RecordTransferOperation
    {
        ListFiles,
        DownloadSingleRecord,
        DownloadMultipleRecords,
        DownloadSingleFile,
        DeleteFile
    }
}
