/*
 * Checks DaqSettingsService as an in-memory store keyed by device number. It covers per-device
 * setters and getters, the channel defaults filled in when a channel count is set, and
 * DaqDeviceCapabilityCatalog lookups by version and sub-version.
 */
using Daq.Library.Models;
using Daq.Library.Services;
using Xunit;

namespace Daq.Library.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsStoreKeepsPerDeviceValuesAndCreatesUnknownDevicesOnRead()
    {
        var service = new DaqSettingsService();

        // The address is stored trimmed.
        service.SetIpAddress(1, "  10.0.0.5 ");
        service.SetLine(1, 7);
        service.SetStation(1, 3, 1203);
        service.SetDaqTime(2, 4, 123456);

        Assert.Equal("10.0.0.5", service.GetDeviceConfig(1).IpAddress);
        Assert.Equal(7, service.GetLine(1));
        Assert.Equal(1203, service.GetStation(1, 3));
        Assert.Equal(4, service.GetDaqTimeStatus(2));
        // Reading unknown device 3 returns 0 and creates it, so the count is 3 although only
        // devices 1 and 2 were set.
        Assert.Equal(0, service.GetLine(3));
        Assert.Equal(3, service.GetDeviceCount());
    }

    [Fact]
    public void ChannelDefaultsAreFilledForOneBasedChannelNumbers()
    {
        var service = new DaqSettingsService();
        service.GetDeviceConfig(1).GainIndex = 2;
        service.SetDeviceEnabled(1, true);

        // Channels are numbered from 1, so a count of 2 enables channels 1 and 2 and leaves
        // channel 3 disabled.
        service.SetChannelCount(1, 2);

        Assert.True(service.GetChannelEnabled(1, 1));
        Assert.True(service.GetChannelEnabled(1, 2));
        Assert.False(service.GetChannelEnabled(1, 3));
        // With GainIndex 2 set before the count, the new channels get gain 16.
        Assert.Equal(16u, service.GetChannelGain(1, 2));
        Assert.Equal(1, service.GetChannelOrder(1, 1));
        Assert.Equal(2, service.GetChannelOrder(1, 2));
        // The total is 2 here: the two channels set up on device 1.
        Assert.Equal(2, service.GetEnabledChannelCount());
    }

    [Fact]
    public void CapabilityLookupFollowsSplitSubVersionRanges()
    {
        // Under version 20, sub-versions 13 and 14 fall in different ranges, and 250 sps appears
        // only from 14. The same split holds for gain 64 at 41 and 42 under version 23.
        Assert.DoesNotContain(250, DaqDeviceCapabilityCatalog.Resolve(20, 13)!.SupportedSampleRatesSps);
        Assert.Contains(250, DaqDeviceCapabilityCatalog.Resolve(20, 14)!.SupportedSampleRatesSps);
        Assert.DoesNotContain(64, DaqDeviceCapabilityCatalog.Resolve(23, 41)!.SupportedGains);
        Assert.Contains(64, DaqDeviceCapabilityCatalog.Resolve(23, 42)!.SupportedGains);
        // A sub-version or version outside every range yields null.
        Assert.Null(DaqDeviceCapabilityCatalog.Resolve(20, 100));
        Assert.Null(DaqDeviceCapabilityCatalog.Resolve(99, 0));
    }
}
