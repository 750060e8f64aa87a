using System.Collections.Generic;

namespace Daq.Library.Controllers;

/// <summary>
/// Static configuration of one device: its line and the stations of its channels.
/// </summary>
public class DaqDeviceConfig
{
    public int Line { get; set; }

    public List<int> Station { get; set; } = new();
}
