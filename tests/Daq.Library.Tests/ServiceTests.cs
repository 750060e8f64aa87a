/*
 * Covers LicenseFileNetworkLoader, which copies a JSON license file into NetworkSettings, and
 * SecureConnectRecordTransferClient, which lists, downloads and deletes files under a base path
 * inside the directory named by SECURECONNECT_FILE_ROOT. Each test works in a fresh temporary
 * directory removed in finally. The second test also clears the environment variable, because that
 * setting is process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Daq.Library.Models;
using Daq.Library.Services;
using SecureConnect.Configuration;
using Xunit;

namespace Daq.Library.Tests;

public class ServiceTests
{
    [Fact]
    public async Task LicenseFileFillsNetworkSettingsAndABadOneLeavesThemUntouched()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var good = Path.Combine(folder, "good.lic");
            // The key serverAddress is camel-case while the other keys are Pascal-case, so this
            // passes only if key matching ignores case.
            File.WriteAllText(good, "{\"serverAddress\":\"localhost\",\"Port\":5673,\"VirtualHost\":\"daq\",\"Token\":\"t0ken\"}");
            var settings = new NetworkSettings();

            await LicenseFileNetworkLoader.LoadFromLicenseFileAsync(good, settings);

            Assert.Equal("localhost", settings.RabbitMqHost);
            Assert.Equal(5673, settings.RabbitMqPort);
            Assert.Equal("daq", settings.RabbitMqVirtualHost);
            Assert.Equal("t0ken", settings.RabbitMqPassword);
            // The file carries no user name, and the username ends up as an empty string.
            Assert.Equal(string.Empty, settings.RabbitMqUsername);

            var missingToken = Path.Combine(folder, "bad.lic");
            File.WriteAllText(missingToken, "{\"ServerAddress\":\"localhost\",\"Port\":5672,\"VirtualHost\":\"other\"}");
            var untouched = new NetworkSettings();

            // The bad file goes through the synchronous overload, and the missing Token key is
            // named in the exception message.
            var ex = Assert.Throws<InvalidOperationException>(() => LicenseFileNetworkLoader.LoadFromLicenseFile(missingToken, untouched));
            Assert.Contains("'Token'", ex.Message);
            // The file's VirtualHost "other" was not applied, and the defaults remain, so nothing
            // was written before the check failed.
            Assert.Equal("/", untouched.RabbitMqVirtualHost);
            Assert.Equal("guest", untouched.RabbitMqPassword);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task SecureConnectClientListsDownloadsAndDeletesUnderItsBasePath()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("SECURECONNECT_FILE_ROOT", root);
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "records", "Prediction"));
            File.WriteAllBytes(Path.Combine(root, "records", "run1.dat"), new byte[] { 1, 2, 3 });
            // The base path "/records" maps under the file root, so listing "/" reads
            // root/records.
            using var client = new SecureConnectRecordTransferClient(new RabbitMQConfig(), "/records");

            var entries = (await client.ListDirectoryAsync("/")).OrderBy(e => e.Name).ToArray();
            Assert.Equal(new[] { "Prediction", "run1.dat" }, entries.Select(e => e.Name));
            Assert.True(entries[0].IsDirectory);
            // Directories report no size.
            Assert.Null(entries[0].Size);
            // Entry paths include the base path.
            Assert.Equal("/records/run1.dat", entries[1].Path);
            Assert.Equal(3, entries[1].Size);

            Assert.Equal(new byte[] { 1, 2, 3 }, await client.DownloadFileAsync("run1.dat"));
            Directory.CreateDirectory(Path.Combine(root, "records", "Records"));
            File.WriteAllBytes(Path.Combine(root, "records", "Records", "run2.dat"), new byte[] { 4 });
            // "/Records/run2.dat" resolves to root/records/Records, while "/records/run1.dat"
            // below resolves to root/records/run1.dat. A path already starting with the base path
            // is therefore not prefixed again, and that match is case-sensitive.
            Assert.Equal(new byte[] { 4 }, await client.DownloadFileAsync("/Records/run2.dat"));
            Assert.True(await client.DeleteFileAsync("/records/run1.dat"));
            Assert.False(File.Exists(Path.Combine(root, "records", "run1.dat")));
            // A second delete of the same file returns false instead of throwing.
            Assert.False(await client.DeleteFileAsync("run1.dat"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => client.DownloadFileAsync("run1.dat"));
            // A missing directory gives IOException, unlike the FileNotFoundException for a
            // missing file above.
            await Assert.ThrowsAsync<IOException>(() => client.ListDirectoryAsync("missing"));
            // A path that climbs out of the base with ".." is rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => client.ListDirectoryAsync("../etc"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SECURECONNECT_FILE_ROOT", null);
            Directory.Delete(root, true);
        }
    }
}
