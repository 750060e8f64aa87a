namespace Daq.Library.Controllers;

/// <summary>
/// Controller that exposes the DAQ runtime as a singleton.
/// </summary>
public sealed class DaqController : DaqRuntimeController
{
    private static readonly object _lock = new();
    private static DaqController? _instance;

    /// <summary>
    /// Create the singleton instance or return the existing one.
    /// </summary>
    public static DaqController Instance => GetInstance();

    /// <summary>
    /// Create or return the singleton controller instance.
    /// </summary>
    /// <param name="settingsService">Optional settings implementation.</param>
    /// <param name="deviceManager">Optional device manager singleton.</param>
    public static new DaqController GetInstance(Services.IDaqSettingsService? settingsService = null, DaqDeviceManager? deviceManager = null)
    {
        // The unlocked null check skips the lock once the instance exists; the lock plus ??= keeps
        // two racing first callers from each constructing one.
        if (_instance is null)
        {
            lock (_lock)
            {
                _instance ??= new DaqController(settingsService, deviceManager);
            }
        }
        else
        {
            // Arguments from later calls only refresh the settings service; a device manager
            // passed after the first call is ignored.
            _instance.UpdateRuntimeDependencies(settingsService);
        }

        return _instance;
    }

    private DaqController(Services.IDaqSettingsService? settingsService = null, DaqDeviceManager? deviceManager = null)
        : base(settingsService, deviceManager)
    {
    }
}
