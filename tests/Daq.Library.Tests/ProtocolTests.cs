/*
 * Checks how raw numbers decode into enums. Record state 7 comes out as the same number cast to
 * DaqStatusCode, while auto-start 9 falls back to Disabled.
 */
using Daq.Library.Models;
using Daq.Library.Protocols;
using Xunit;

namespace Daq.Library.Tests;

public class ProtocolTests
{
    [Fact]
    public void StatusRecordStateAndAutoStartDecode()
    {
        Assert.Equal(DaqStatusCode.WaitingTrigger, new DaqStatusInfoReceivedEventArgs { RecordState = 5 }.RecordStateCode);
        Assert.Equal((DaqStatusCode)7, new DaqStatusInfoReceivedEventArgs { RecordState = 7 }.RecordStateCode);

        Assert.Equal(AutoStartMode.Prestart, new DaqAcqParamsReceivedEventArgs { AutoStart = 3 }.AutoStartMode);
        Assert.Equal(AutoStartMode.Disabled, new DaqAcqParamsReceivedEventArgs { AutoStart = 9 }.AutoStartMode);
    }
}
