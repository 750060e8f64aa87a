using Daq.Library.Services;

namespace Daq.Library.Controllers;

/// <summary>
/// Holds the settings service and device manager that the DAQ runtime works with.
/// </summary>
public abstract class DaqRuntimeController
{
    /// <summary>
    /// A null argument falls back to a new DaqSettingsService or to the DaqDeviceManager singleton.
    /// </summary>
    protected DaqRuntimeController(IDaqSettingsService? settingsService, DaqDeviceManager? deviceManager)
    {
        SettingsService = settingsService ?? new DaqSettingsService();
        DeviceManager = deviceManager ?? DaqDeviceManager.Instance;
    }

    public IDaqSettingsService SettingsService { get; private set; }

    public DaqDeviceManager DeviceManager { get; }

    /// <summary>
    /// Replaces the settings service when one is given; null keeps the current one.
    /// </summary>
    protected void UpdateRuntimeDependencies(IDaqSettingsService? settingsService)
    {
        if (settingsService != null)
        {
            SettingsService = settingsService;
        }
    }
}
