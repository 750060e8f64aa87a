/*
 * Lists, downloads and deletes files on a remote FTP server for record replication, using one of
 * two transports. Without SSL, every call goes through RunSessionOperationAsync: a semaphore lets
 * one call in at a time, and that call reuses a single hand-driven control connection (the nested
 * session class, which sends raw FTP commands over TcpClient and opens a passive data connection
 * for each transfer). With SSL, each call builds its own one-shot FtpWebRequest. Both paths turn
 * listing lines into RecordTransferEntry values through ParseEntry, which tries Windows, Unix and
 * VxWorks layouts in that order and otherwise falls back to the raw line as a file name. Any
 * failed session operation throws away the shared session so that the next call reconnects, and
 * Dispose closes that session under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Services
{
    /// <summary>
    /// FTP implementation of the minimal DAQ file-transfer contract required by record replication.
    /// </summary>
    public sealed class FtpRecordTransferClient : IRecordTransferClient, IDisposable
    {
        /// <summary>
        /// Fallback credentials. The constructor uses each one separately whenever the matching
        /// argument is null or whitespace.
        /// </summary>
        private const string DefaultUserName = "ftpuser";
        private const string DefaultPassword = "<ftp-password>";

        /// <summary>
        /// Matches DOS-style listing lines laid out as "MM-dd-yy", then "hh:mmAM/PM", then either
        /// "&lt;DIR&gt;" or a byte count, then the name. The name group takes the rest of the line,
        /// so names containing spaces are kept whole.
        /// </summary>
        private static readonly Regex WindowsListPattern = new Regex(
            @"^(?<date>\d{2}-\d{2}-\d{2})\s+(?<time>\d{2}:\d{2}[AP]M)\s+(?<sizeOrDir><DIR>|\d+)\s+(?<name>.+)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches VxWorks-style lines laid out as a size, then a "Mmm-dd-yyyy HH:mm:ss.fff"
        /// timestamp, then a name without spaces, then an optional trailing &lt;DIR&gt; marker.
        /// </summary>
        private static readonly Regex VxWorksListPattern = new Regex(
            @"^\s*(?<size>\d+)\s+(?<timestamp>[A-Za-z]{3}-\d{2}-\d{4}\s+\d{2}:\d{2}:\d{2}\.\d{3})\s+(?<name>\S+)(?:\s+(?<dir><DIR>))?\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly string _host;
        private readonly int _port;
        private readonly bool _useSsl;
        private readonly NetworkCredential _credentials;
        /// <summary>
        /// Created on first use by RunSessionOperationAsync and reused by later calls. It is reset
        /// to null after any failed operation and on Dispose, and is only read or written while
        /// _sessionLock is held.
        /// </summary>
        private FtpCommandSession? _session;
        /// <summary>
        /// Its initial and maximum count of 1 make it a mutex, so only one operation can drive the
        /// shared control channel at a time.
        /// </summary>
        private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);

        public FtpRecordTransferClient(
            string host,
            int port = 21,
            string? userName = null,
            string? password = null,
            bool useSsl = false)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("FTP host must be provided.", nameof(host));
            }

            _host = host.Trim();
            // A non-positive port falls back to 21, so both 0 and -1 connect to the standard FTP
            // port.
            _port = port > 0 ? port : 21;
            _useSsl = useSsl;
            // User name and password fall back independently, so supplying only a user name still
            // sends the default password.
            _credentials = new NetworkCredential(
                string.IsNullOrWhiteSpace(userName) ? DefaultUserName : userName,
                string.IsNullOrWhiteSpace(password) ? DefaultPassword : password);
        }

        /// <summary>
        /// Lists direct children of a remote directory via FTP LIST.
        /// </summary>
        public async Task<IReadOnlyList<RecordTransferEntry>> ListDirectoryAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // Plain FTP goes through the reusable command session. FtpWebRequest is used only when
            // SSL was requested.
            if (!_useSsl)
            {
                return await ListDirectoryWithCommandSessionAsync(path, cancellationToken).ConfigureAwait(false);
            }

            var request = CreateRequest(path, WebRequestMethods.Ftp.ListDirectoryDetails);
            // Cancelling the token aborts the request, which makes the pending call fail with a
            // WebException. ThrowIfCanceled in the catch block then turns that into an
            // OperationCanceledException.
            using var cancellationRegistration = cancellationToken.Register(request.Abort);

            try
            {
                using var response = (FtpWebResponse)await request.GetResponseAsync()
                    .ConfigureAwait(false);
                using var responseStream = response.GetResponseStream()
                    ?? throw new IOException("FTP list response stream is null.");
                using var reader = new StreamReader(responseStream);

                var entries = new List<RecordTransferEntry>();
                while (true)
                {
                    // Cancellation is checked on every line because ReadLineAsync is given no
                    // token here.
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null)
                    {
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Each entry is parsed against the caller's path, so its Path becomes that
                    // parent joined with the entry name.
                    entries.Add(ParseEntry(path, line));
                }

                return entries;
            }
            catch (WebException ex)
            {
                // This runs before the error is wrapped, so an abort caused by the token surfaces
                // as cancellation rather than as an IOException.
                ThrowIfCanceled(ex, cancellationToken);
                throw BuildFtpException("list directory", path, ex);
            }
        }

        /// <summary>
        /// Downloads one remote file through FTP RETR.
        /// </summary>
        public async Task<byte[]> DownloadFileAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            if (!_useSsl)
            {
                return await DownloadFileWithCommandSessionAsync(path, cancellationToken).ConfigureAwait(false);
            }

            var request = CreateRequest(path, WebRequestMethods.Ftp.DownloadFile);
            using var cancellationRegistration = cancellationToken.Register(request.Abort);

            try
            {
                using var response = (FtpWebResponse)await request.GetResponseAsync()
                    .ConfigureAwait(false);
                using var responseStream = response.GetResponseStream()
                    ?? throw new IOException("FTP download response stream is null.");
                using var memoryStream = new MemoryStream();

                // The whole file is buffered in memory through an 81920-byte copy buffer, so the
                // largest file that can be downloaded is bounded by available memory.
                await responseStream.CopyToAsync(memoryStream, 81920, cancellationToken).ConfigureAwait(false);
                return memoryStream.ToArray();
            }
            catch (WebException ex)
            {
                ThrowIfCanceled(ex, cancellationToken);
                throw BuildFtpException("download file", path, ex);
            }
        }
        /// <summary>
        /// Deletes one remote regular file through FTP.
        /// </summary>
        public async Task<bool> DeleteFileAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            if (!_useSsl)
            {
                return await DeleteFileWithCommandSessionAsync(path, cancellationToken).ConfigureAwait(false);
            }

            var request = CreateRequest(path, WebRequestMethods.Ftp.DeleteFile);
            using var cancellationRegistration = cancellationToken.Register(request.Abort);

            try
            {
                using var response = (FtpWebResponse)await request.GetResponseAsync()
                    .ConfigureAwait(false);

                // Only status 250 (FileActionOK) returns true. Any other non-error status returns
                // false instead of throwing.
                return response.StatusCode == FtpStatusCode.FileActionOK;
            }
            catch (WebException ex)
            {
                ThrowIfCanceled(ex, cancellationToken);
                throw BuildFtpException("delete file", path, ex);
            }
        }
        /// <summary>
        /// Splits the path into a parent directory and a leaf name, changes into the parent, then
        /// sends DELE with the bare name. For example, "data/run1/a.bin" becomes CWD "/data/run1/"
        /// followed by DELE "a.bin". It returns true or throws, and never returns false.
        /// </summary>
        private Task<bool> DeleteFileWithCommandSessionAsync(
            string path,
            CancellationToken cancellationToken)
        {
            return RunSessionOperationAsync(session =>
            {
                var normalizedPath = NormalizePath(path);
                var parentPath = GetDirectoryCommandPath(normalizedPath);
                var fileName = GetLeafName(normalizedPath);
                // A path with no leaf, such as "" or "/", normalizes to "/" and yields an empty
                // name, so it is rejected here before anything is sent.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new IOException($"FTP delete file path is invalid: '{path}'.");
                }

                session.ChangeWorkingDirectory(parentPath, cancellationToken);
                session.Delete(fileName, cancellationToken);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Releases FTP transport resources.
        /// </summary>
        public void Dispose()
        {
            // Waits synchronously, so any operation currently holding the lock finishes before its
            // session is torn down.
            _sessionLock.Wait();
            try
            {
                _session?.Dispose();
                _session = null;
            }
            finally
            {
                _sessionLock.Release();
            }
            // The semaphore is disposed after its final release, so any later call that tries to
            // take it throws ObjectDisposedException.
            _sessionLock.Dispose();
        }

        private Task<IReadOnlyList<RecordTransferEntry>> ListDirectoryWithCommandSessionAsync(
            string path,
            CancellationToken cancellationToken)
        {
            return RunSessionOperationAsync(session =>
            {
                // Produces the directory form with a trailing slash, so "logs" becomes "/logs/"
                // and "" becomes "/".
                var normalizedPath = NormalizeDirectoryCommandPath(path);
                session.ChangeWorkingDirectory(normalizedPath, cancellationToken);

                var lines = session.List(cancellationToken);
                var entries = new List<RecordTransferEntry>(lines.Count);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // The caller's original path is used here, not the normalized one.
                    // CombinePaths strips the outer slashes, so "/logs/" and "logs" both give
                    // entries named "logs/<name>".
                    entries.Add(ParseEntry(path, line));
                }

                return (IReadOnlyList<RecordTransferEntry>)entries;
            }, cancellationToken);
        }

        private Task<byte[]> DownloadFileWithCommandSessionAsync(
            string path,
            CancellationToken cancellationToken)
        {
            // Uses the same parent-and-leaf split as delete, then sends RETR for the leaf from
            // inside the parent directory.
            return RunSessionOperationAsync(session =>
            {
                var normalizedPath = NormalizePath(path);
                var parentPath = GetDirectoryCommandPath(normalizedPath);
                var fileName = GetLeafName(normalizedPath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new IOException($"FTP download file path is invalid: '{path}'.");
                }

                session.ChangeWorkingDirectory(parentPath, cancellationToken);
                return session.Retrieve(fileName, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Serializes every session operation and runs the blocking socket work on a thread-pool
        /// thread. The session is connected lazily inside the lock, and any failure discards it so
        /// that the next call starts with a fresh login.
        /// </summary>
        private async Task<T> RunSessionOperationAsync<T>(
            Func<FtpCommandSession, T> operation,
            CancellationToken cancellationToken)
        {
            // The wait sits outside the try block, so if the token cancels the wait, the lock was
            // never taken and the finally block does not release it.
            await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // If ConnectSession throws, _session stays null and the next call tries to
                    // connect again.
                    var session = _session ?? (_session = ConnectSession(cancellationToken));
                    // Cancellation closes the control socket from the token's callback, so a
                    // blocked read fails. The catch block then disposes the session and rethrows
                    // whatever exception that failure produced.
                    using var cancellationRegistration = cancellationToken.Register(session.Abort);
                    try
                    {
                        return operation(session);
                    }
                    catch
                    {
                        // Any FTP wire failure can leave the command channel in an unknown state.
                        session.Dispose();
                        _session = null;
                        throw;
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// The order matters: the 220 greeting comes first, then login, then TYPE I. If any step
        /// fails, the partly opened session is disposed, which tries to send QUIT and then closes
        /// the sockets.
        /// </summary>
        private FtpCommandSession ConnectSession(CancellationToken cancellationToken)
        {
            var session = new FtpCommandSession(_host, _port, _credentials);
            try
            {
                session.Connect(cancellationToken);
                session.Login(cancellationToken);
                session.SetBinaryType(cancellationToken);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each request uses passive binary mode with 30-second timeouts. KeepAlive is false, so
        /// every request opens and closes its own connection.
        /// </summary>
        private FtpWebRequest CreateRequest(string path, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(BuildUri(path));
            request.Method = method;
            request.Credentials = _credentials;
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            request.EnableSsl = _useSsl;
            request.ReadWriteTimeout = 30000;
            request.Timeout = 30000;
            return request;
        }

        private Uri BuildUri(string path)
        {
            var normalized = NormalizePath(path);
            return new Uri($"ftp://{_host}:{_port}{normalized}");
        }

        /// <summary>
        /// Turns backslashes into slashes, trims surrounding whitespace and slashes, and adds a
        /// single leading slash. For example, " \a\b\ " becomes "/a/b", and a blank path becomes
        /// "/". Doubled slashes inside the path are kept.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "/";
            }

            var normalized = path.Trim().Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(normalized))
            {
                return "/";
            }

            return "/" + normalized;
        }

        private static string NormalizeDirectoryCommandPath(string path)
        {
            var normalized = NormalizePath(path);
            // After NormalizePath, only the root "/" already ends with a slash, so every other
            // path gets one appended.
            if (!normalized.EndsWith("/", StringComparison.Ordinal))
            {
                normalized += "/";
            }

            return normalized;
        }

        /// <summary>
        /// For example, "/a/b/c.bin" has its last slash at index 4, so it becomes "/a/b" and then
        /// "/a/b/". For "/c.bin" the last slash is at index 0, which gives the root "/".
        /// </summary>
        private static string GetDirectoryCommandPath(string normalizedAbsolutePath)
        {
            var normalized = NormalizePath(normalizedAbsolutePath);
            var lastSlash = normalized.LastIndexOf('/');
            if (lastSlash <= 0)
            {
                return "/";
            }

            return NormalizeDirectoryCommandPath(normalized.Substring(0, lastSlash));
        }

        /// <summary>
        /// For example, "/a/b/c.bin" returns "c.bin". For "/", the last slash is at index 0 and
        /// index 1 is past the end, so the result is empty.
        /// </summary>
        private static string GetLeafName(string normalizedAbsolutePath)
        {
            var normalized = NormalizePath(normalizedAbsolutePath);
            var lastSlash = normalized.LastIndexOf('/');
            if (lastSlash < 0 || lastSlash + 1 >= normalized.Length)
            {
                return string.Empty;
            }

            return normalized.Substring(lastSlash + 1);
        }
        /// <summary>
        /// Unlike NormalizePath, this adds no leading slash and turns a blank input into an empty
        /// string, so entry paths are relative. For example, "/logs/" becomes "logs".
        /// </summary>
        private static string NormalizeEntryPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return path.Trim().Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Tries the Windows layout first, then the Unix layout (only if the line starts with 'd',
        /// '-' or 'l' and splits into at least 9 fields), then VxWorks. A line that matches none of
        /// these becomes a plain file entry with no size or time.
        /// </summary>
        private static RecordTransferEntry ParseEntry(string parentPath, string line)
        {
            var windowsMatch = WindowsListPattern.Match(line);
            if (windowsMatch.Success)
            {
                var name = windowsMatch.Groups["name"].Value.Trim();
                var sizeOrDir = windowsMatch.Groups["sizeOrDir"].Value;
                var isDirectory = string.Equals(sizeOrDir, "<DIR>", StringComparison.OrdinalIgnoreCase);
                long? size = null;
                if (!isDirectory && long.TryParse(sizeOrDir, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize))
                {
                    size = parsedSize;
                }

                DateTime? lastModifiedUtc = null;
                // The listed local time is stored as UTC without conversion, and the two-digit
                // year is mapped by the invariant culture's calendar.
                if (DateTime.TryParseExact(
                        windowsMatch.Groups["date"].Value + " " + windowsMatch.Groups["time"].Value,
                        "MM-dd-yy hh:mmtt",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDate))
                {
                    lastModifiedUtc = DateTime.SpecifyKind(parsedDate, DateTimeKind.Utc);
                }

                return new RecordTransferEntry
                {
                    Name = name,
                    Path = CombinePaths(parentPath, name),
                    IsDirectory = isDirectory,
                    Size = size,
                    LastModifiedUtc = lastModifiedUtc
                };
            }

            if (line.Length > 0 && (line[0] == 'd' || line[0] == '-' || line[0] == 'l'))
            {
                // Limiting the split to 9 pieces keeps everything after the eighth field as the
                // name, so names with spaces survive. Fields 4 through 7 are the size, month, day,
                // and year-or-time.
                var unixTokens = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                if (unixTokens.Length >= 9)
                {
                    var name = unixTokens[8].Trim();
                    // Only a leading 'd' marks a directory. Symlinks ('l') are treated as files,
                    // and their size field is kept.
                    var isDirectory = unixTokens[0].Length > 0 && unixTokens[0][0] == 'd';
                    long? size = null;
                    if (!isDirectory && long.TryParse(unixTokens[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize))
                    {
                        size = parsedSize;
                    }

                    DateTime? lastModifiedUtc = ParseUnixListTimestampUtc(unixTokens[5], unixTokens[6], unixTokens[7]);

                    return new RecordTransferEntry
                    {
                        Name = name,
                        Path = CombinePaths(parentPath, name),
                        IsDirectory = isDirectory,
                        Size = size,
                        LastModifiedUtc = lastModifiedUtc
                    };
                }
            }

            var vxWorksMatch = VxWorksListPattern.Match(line);
            if (vxWorksMatch.Success)
            {
                var name = vxWorksMatch.Groups["name"].Value.Trim();
                var isDirectory = vxWorksMatch.Groups["dir"].Success;
                long? size = null;
                // Unlike the other layouts, the size is parsed here even for <DIR> entries.
                if (long.TryParse(vxWorksMatch.Groups["size"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize))
                {
                    size = parsedSize;
                }

                DateTime? lastModifiedUtc = null;
                // Collapses the whitespace between the date and the time to a single space so that
                // the single-space format string below matches.
                var timestampText = Regex.Replace(
                    vxWorksMatch.Groups["timestamp"].Value,
                    @"\s+",
                    " ",
                    RegexOptions.CultureInvariant);

                // AssumeUniversal together with AdjustToUniversal treats the listed time as UTC
                // and returns a UTC-kind value, so SpecifyKind does not shift it.
                if (DateTime.TryParseExact(
                        timestampText,
                        "MMM-dd-yyyy HH:mm:ss.fff",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var parsedTimestamp))
                {
                    lastModifiedUtc = DateTime.SpecifyKind(parsedTimestamp, DateTimeKind.Utc);
                }

                return new RecordTransferEntry
                {
                    Name = name,
                    Path = CombinePaths(parentPath, name),
                    IsDirectory = isDirectory,
                    Size = size,
                    LastModifiedUtc = lastModifiedUtc
                };
            }

            // Fallback for lines that fit none of the known layouts, such as bare names. The whole
            // trimmed line becomes the name, and the entry counts as a file.
            var trimmedLine = line.Trim();
            return new RecordTransferEntry
            {
                Name = trimmedLine,
                Path = CombinePaths(parentPath, trimmedLine),
                IsDirectory = false,
                Size = null,
                LastModifiedUtc = null
            };
        }
        /// <summary>
        /// Returns null when any field is blank or fails to parse. Both "d" and "dd" day formats
        /// are tried, so single- and two-digit days are accepted, and month names are read with
        /// invariant (English) abbreviations.
        /// </summary>
        private static DateTime? ParseUnixListTimestampUtc(string month, string day, string yearOrTime)
        {
            if (string.IsNullOrWhiteSpace(month) || string.IsNullOrWhiteSpace(day) || string.IsNullOrWhiteSpace(yearOrTime))
            {
                return null;
            }

            // A time instead of a year means the entry is recent, so the current UTC year is
            // assumed, or the year before when that would put the entry more than a day ahead of
            // now: a late-December entry listed in early January belongs to last year.
            if (yearOrTime.IndexOf(':') >= 0)
            {
                var now = DateTime.UtcNow;
                var timeStamp = $"{month} {day} {now.Year} {yearOrTime}";
                if (DateTime.TryParseExact(
                        timeStamp,
                        new[] { "MMM d yyyy HH:mm", "MMM dd yyyy HH:mm" },
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedWithCurrentYear))
                {
                    if (parsedWithCurrentYear > now.AddDays(1))
                    {
                        parsedWithCurrentYear = parsedWithCurrentYear.AddYears(-1);
                    }

                    return DateTime.SpecifyKind(parsedWithCurrentYear, DateTimeKind.Utc);
                }

                return null;
            }

            // When a year is listed, no time of day is shown, so the result is midnight UTC on
            // that day.
            var value = $"{month} {day} {yearOrTime}";
            if (DateTime.TryParseExact(
                    value,
                    new[] { "MMM d yyyy", "MMM dd yyyy" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedDateOnly))
            {
                return DateTime.SpecifyKind(parsedDateOnly, DateTimeKind.Utc);
            }

            return null;
        }

        /// <summary>
        /// Joins two relative parts, so "logs" and "a.bin" give "logs/a.bin". When either side is
        /// blank, the other side is returned on its own with no slash added.
        /// </summary>
        private static string CombinePaths(string parentPath, string childName)
        {
            var parent = NormalizeEntryPath(parentPath);
            var child = NormalizeEntryPath(childName);
            if (string.IsNullOrEmpty(parent))
            {
                return child;
            }

            if (string.IsNullOrEmpty(child))
            {
                return parent;
            }

            return parent + "/" + child;
        }

        /// <summary>
        /// Includes the server's status code and reply text when a response came back, and
        /// otherwise the WebException message. The original exception is kept as the inner
        /// exception.
        /// </summary>
        private static IOException BuildFtpException(string operation, string path, WebException ex)
        {
            if (ex.Response is FtpWebResponse response)
            {
                var statusText = response.StatusDescription?.Trim();
                var statusCode = (int)response.StatusCode;
                return new IOException(
                    $"FTP {operation} failed for '{path}' ({statusCode}): {statusText}",
                    ex);
            }

            return new IOException($"FTP {operation} failed for '{path}': {ex.Message}", ex);
        }

        private static void ThrowIfCanceled(WebException ex, CancellationToken cancellationToken)
        {
            // A RequestCanceled status also counts as cancellation even when the token was not
            // signalled, because the request was aborted.
            if (cancellationToken.IsCancellationRequested || ex.Status == WebExceptionStatus.RequestCanceled)
            {
                throw new OperationCanceledException("FTP operation was canceled.", ex, cancellationToken);
            }
        }

        /// <summary>
        /// Owns one FTP control connection. Commands are written as ASCII lines and replies are
        /// read line by line. Callers must run Connect, then Login, then SetBinaryType before
        /// anything else. Every LIST or RETR opens its own passive data connection and closes it
        /// before reading the completion reply. The class relies on its caller to keep calls from
        /// overlapping.
        /// </summary>
        private sealed class FtpCommandSession : IDisposable
        {
            private readonly string _host;
            private readonly int _port;
            private readonly NetworkCredential _credentials;
            private TcpClient? _controlClient;
            private NetworkStream? _controlStream;
            private StreamReader? _controlReader;

            public FtpCommandSession(string host, int port, NetworkCredential credentials)
            {
                _host = host;
                _port = port;
                _credentials = credentials;
            }

            public void Connect(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _controlClient = new TcpClient
                {
                    ReceiveTimeout = 30000,
                    SendTimeout = 30000
                };
                _controlClient.Connect(_host, _port);
                _controlStream = _controlClient.GetStream();
                // leaveOpen is set because Abort disposes the stream, reader and client
                // separately. Decoding is ASCII, so any non-ASCII reply bytes come out as '?'.
                _controlReader = new StreamReader(_controlStream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

                var welcome = ReadResponse(cancellationToken);
                // The server's greeting must be a 220 reply, or connecting fails.
                ExpectResponseCode(welcome, 220);
            }

            public void Login(CancellationToken cancellationToken)
            {
                SendCommand($"USER {_credentials.UserName}", cancellationToken);
                var userResponse = ReadResponse(cancellationToken);
                // A 331 reply asks for the password. A 230 or 202 reply means the user is logged
                // in without one. Any other reply fails authentication.
                if (userResponse.Code == 331)
                {
                    SendCommand($"PASS {_credentials.Password ?? string.Empty}", cancellationToken);
                    var passResponse = ReadResponse(cancellationToken);
                    if (passResponse.Code != 230 && passResponse.Code != 202)
                    {
                        throw new IOException($"FTP authentication failed ({passResponse.Code}): {passResponse.Message}");
                    }

                    return;
                }

                if (userResponse.Code != 230 && userResponse.Code != 202)
                {
                    throw new IOException($"FTP authentication failed ({userResponse.Code}): {userResponse.Message}");
                }
            }

            public void SetBinaryType(CancellationToken cancellationToken)
            {
                // Image (binary) type stops the server from converting line endings, so RETR
                // returns the file bytes unchanged.
                SendCommand("TYPE I", cancellationToken);
                ExpectResponseCode(ReadResponse(cancellationToken), 200);
            }

            public void ChangeWorkingDirectory(string absoluteDirectoryPath, CancellationToken cancellationToken)
            {
                // The directory is always sent as an absolute path, so the result does not depend
                // on where an earlier call left the reused session.
                SendCommand($"CWD {absoluteDirectoryPath}", cancellationToken);
                ExpectResponseCode(ReadResponse(cancellationToken), 250);
            }

            public List<string> List(CancellationToken cancellationToken)
            {
                // PASV is negotiated and the data socket connected before LIST is sent, so the
                // connection is in place when the server starts the transfer.
                using var dataClient = OpenPassiveDataClient(cancellationToken);
                SendCommand("LIST", cancellationToken);
                var open = ReadResponse(cancellationToken);
                // 125 means the data connection is already open, and 150 means it is about to
                // open. Either one means the transfer is starting.
                if (open.Code != 125 && open.Code != 150)
                {
                    throw new IOException($"FTP LIST failed ({open.Code}): {open.Message}");
                }

                var lines = new List<string>();
                using (var dataStream = dataClient.GetStream())
                using (var dataReader = new StreamReader(dataStream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The listing ends when the server closes the data connection, which is
                        // when ReadLine returns null.
                        var line = dataReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        lines.Add(line);
                    }
                }

                // The data side is finished and closed before the completion reply is read, which
                // keeps the control channel in step with the server.
                dataClient.Close();

                var completion = ReadResponse(cancellationToken);
                if (completion.Code != 226 && completion.Code != 250)
                {
                    throw new IOException($"FTP LIST completion failed ({completion.Code}): {completion.Message}");
                }

                return lines;
            }

            public byte[] Retrieve(string fileName, CancellationToken cancellationToken)
            {
                using var dataClient = OpenPassiveDataClient(cancellationToken);
                SendCommand($"RETR {fileName}", cancellationToken);
                var open = ReadResponse(cancellationToken);
                if (open.Code != 125 && open.Code != 150)
                {
                    throw new IOException($"FTP RETR failed ({open.Code}): {open.Message}");
                }

                using var memoryStream = new MemoryStream();
                using (var dataStream = dataClient.GetStream())
                {
                    // Copies until the server closes the data connection. The token is not checked
                    // during the copy.
                    dataStream.CopyTo(memoryStream);
                }

                dataClient.Close();

                var completion = ReadResponse(cancellationToken);
                if (completion.Code != 226 && completion.Code != 250)
                {
                    throw new IOException($"FTP RETR completion failed ({completion.Code}): {completion.Message}");
                }

                return memoryStream.ToArray();
            }

            public void Delete(string fileName, CancellationToken cancellationToken)
            {
                SendCommand($"DELE {fileName}", cancellationToken);
                var response = ReadResponse(cancellationToken);
                // Only 250 counts as a successful delete.
                if (response.Code != 250)
                {
                    throw new IOException($"FTP DELE failed ({response.Code}): {response.Message}");
                }
            }

            /// <summary>
            /// Closes the stream, reader and client one by one, ignoring errors from each, so it
            /// can be called from the cancellation callback or more than once. Nulling the fields
            /// makes later commands fail with "not connected".
            /// </summary>
            public void Abort()
            {
                try
                {
                    _controlStream?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _controlReader?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _controlClient?.Dispose();
                }
                catch
                {
                }

                _controlStream = null;
                _controlReader = null;
                _controlClient = null;
            }

            /// <summary>
            /// Sends QUIT on a best-effort basis while the control stream exists, then always
            /// aborts. Errors are swallowed so that disposing a dead connection does not throw.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (_controlStream != null)
                    {
                        SendCommand("QUIT", CancellationToken.None);
                        ReadResponse(CancellationToken.None);
                    }
                }
                catch
                {
                }
                finally
                {
                    Abort();
                }
            }

            /// <summary>
            /// The reply must be 227. The data socket then connects to whatever address and port
            /// the server advertised.
            /// </summary>
            private TcpClient OpenPassiveDataClient(CancellationToken cancellationToken)
            {
                SendCommand("PASV", cancellationToken);
                var response = ReadResponse(cancellationToken);
                ExpectResponseCode(response, 227);

                var endpoint = ParsePassiveEndpoint(response.Message);
                var dataClient = new TcpClient
                {
                    ReceiveTimeout = 30000,
                    SendTimeout = 30000
                };
                dataClient.Connect(endpoint.Address, endpoint.Port);
                return dataClient;
            }

            private void SendCommand(string command, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var stream = _controlStream ?? throw new IOException("FTP control stream is not connected.");
                // FTP commands must end with CRLF.
                var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            private FtpResponse ReadResponse(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var reader = _controlReader ?? throw new IOException("FTP control stream reader is not connected.");
                var first = reader.ReadLine();
                // The code is taken from the first three characters, so "220 ready" gives 220.
                // Empty, short or non-numeric lines throw.
                if (string.IsNullOrWhiteSpace(first) || first.Length < 3 || !int.TryParse(first.Substring(0, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                {
                    throw new IOException("Invalid FTP response: '" + first + "'");
                }

                // Multi-line responses begin "123-" and terminate "123 ".
                if (first.Length > 3 && first[3] == '-')
                {
                    // A line such as "230-hello" makes "230 " the terminator. The returned message
                    // is the last line read, which is the terminating line, or the last line
                    // received if the connection closes mid-reply.
                    var terminator = first.Substring(0, 3) + " ";
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var next = reader.ReadLine();
                        if (next == null)
                        {
                            break;
                        }

                        first = next;
                        if (next.StartsWith(terminator, StringComparison.Ordinal))
                        {
                            break;
                        }
                    }
                }

                // The code always comes from the first line, even when the message comes from a
                // later line.
                return new FtpResponse(code, first);
            }

            private static void ExpectResponseCode(FtpResponse response, int expectedCode)
            {
                if (response.Code != expectedCode)
                {
                    throw new IOException($"FTP command failed ({response.Code}): {response.Message}");
                }
            }

            private static IPEndPoint ParsePassiveEndpoint(string responseMessage)
            {
                // Expects a reply containing "(h1,h2,h3,h4,p1,p2)". A missing bracket, a field
                // count other than 6, or a non-numeric port field throws IOException.
                var start = responseMessage.IndexOf('(');
                var end = responseMessage.IndexOf(')', start + 1);
                if (start < 0 || end <= start)
                {
                    throw new IOException("Invalid PASV response: " + responseMessage);
                }

                var payload = responseMessage.Substring(start + 1, end - start - 1);
                var parts = payload.Split(',').Select(part => part.Trim()).ToArray();
                if (parts.Length != 6)
                {
                    throw new IOException("Invalid PASV response: " + responseMessage);
                }

                // The first four numbers are joined into a dotted IPv4 address. IPAddress.Parse
                // throws if they do not form one.
                var ip = string.Join(".", parts.Take(4));
                if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p1) ||
                    !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p2))
                {
                    throw new IOException("Invalid PASV response: " + responseMessage);
                }

                // p1 is the high byte of the port and p2 the low byte, so (…,19,137) gives
                // 19*256+137 = 5001.
                var port = (p1 * 256) + p2;
                return new IPEndPoint(IPAddress.Parse(ip), port);
            }

            /// <summary>
            /// Holds an immutable reply code together with the message line that ReadResponse
            /// chose.
            /// </summary>
            private readonly struct FtpResponse
            {
                public FtpResponse(int code, string message)
                {
                    Code = code;
                    Message = message;
                }

                public int Code { get; }

                public string Message { get; }
            }

        }
    }
}
