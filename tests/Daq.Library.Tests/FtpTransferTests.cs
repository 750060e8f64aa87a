/*
 * Runs an external pyftpdlib server over a temporary directory, with and without TLS, and checks
 * that FtpRecordTransferClient can list, download and delete records through it. StartServer
 * launches the Python script and polls its port until it accepts a TCP connection. The test then
 * builds a tree holding one file and one subdirectory and drives the client against it. Inside the
 * test, the process-wide ServicePointManager certificate callback is replaced so that any
 * certificate is accepted. The finally block restores that callback, stops the server and removes
 * the directory tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Daq.Library.Services;
using Xunit;

namespace Daq.Library.Tests;

// Starts Debian's pyftpdlib (python3-pyftpdlib, python3-openssl) through ftp_server.py.
public class FtpTransferTests
{
    private static Process StartServer(string root, int port, string? certificatePath)
    {
        // The script gets the root and port, and gets the certificate path as a third argument
        // only when one is given.
        var server = Process.Start("/usr/bin/python3", new[] { Path.Combine(AppContext.BaseDirectory, "ftp_server.py"), root, port.ToString() }
            .Concat(certificatePath == null ? Array.Empty<string>() : new[] { certificatePath }));
        // Polls up to 100 times at 100 ms, so about ten seconds, before giving up.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                // A refused connect throws SocketException, which leads to a sleep and another
                // try. A successful connect means the server is listening, and the probe is
                // disposed at once.
                probe.Connect(IPAddress.Loopback, port);
                return server;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        // The process is killed before throwing so that a server which never bound does not
        // outlive the failed test.
        server.Kill();
        throw new InvalidOperationException("The FTP server did not start.");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FtpListsDownloadsAndDeletesRecords(bool useSsl)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var root = Directory.CreateDirectory(Path.Combine(folder, "root")).FullName;
        var records = Directory.CreateDirectory(Path.Combine(root, "records")).FullName;
        // The subdirectory gives the listing a directory entry next to the file.
        Directory.CreateDirectory(Path.Combine(records, "sub"));
        var record = Path.Combine(records, "run1.bin");
        File.WriteAllBytes(record, new byte[] { 1, 2, 3, 4, 5 });
        // A listing shows a file from within six months as "Mon dd HH:mm"; two days ahead of
        // now, that date belongs to the year before.
        var ahead = DateTime.UtcNow.AddDays(2);
        File.SetLastWriteTimeUtc(record, ahead);

        var port = UdpTransportTests.FreePort();
        // The certificate path lies inside the temporary folder, so the final Directory.Delete
        // removes it too.
        var server = StartServer(root, port, useSsl ? Path.Combine(folder, "server.pem") : null);
        var validation = ServicePointManager.ServerCertificateValidationCallback;
        ServicePointManager.ServerCertificateValidationCallback = (_, _, _, _) => true;
        using var client = new FtpRecordTransferClient("127.0.0.1", port, "daq", "secret", useSsl);
        try
        {
            // Sorting by name keeps the assertions independent of the server's listing order, with
            // "run1.bin" before "sub".
            var entries = (await client.ListDirectoryAsync("records")).OrderBy(entry => entry.Name).ToList();

            Assert.Equal(new[] { "run1.bin", "sub" }, entries.Select(entry => entry.Name));
            // Entry paths keep the requested directory as a prefix, joined with "/".
            Assert.Equal(new[] { "records/run1.bin", "records/sub" }, entries.Select(entry => entry.Path));
            Assert.Equal(new[] { false, true }, entries.Select(entry => entry.IsDirectory));
            Assert.Equal(5, entries[0].Size);
            // The listing carries minute precision and no year, so a write time of 14:37:52 is
            // expected back as 14:37:00 on the same day one year earlier.
            var expected = ahead.AddYears(-1);
            Assert.Equal(new DateTime(expected.Year, expected.Month, expected.Day, expected.Hour, expected.Minute, 0), entries[0].LastModifiedUtc);
            // This range only holds if the subdirectory's parsed time lands near the current UTC
            // time.
            Assert.InRange(entries[1].LastModifiedUtc!.Value, DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await client.DownloadFileAsync("records/run1.bin"));
            // A download of a missing file surfaces as IOException.
            await Assert.ThrowsAsync<IOException>(() => client.DownloadFileAsync("records/missing.bin"));

            Assert.True(await client.DeleteFileAsync("records/run1.bin"));
            Assert.False(File.Exists(record));
        }
        finally
        {
            ServicePointManager.ServerCertificateValidationCallback = validation;
            server.Kill();
            // Waiting for exit before the delete means the server no longer holds the folder.
            server.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
