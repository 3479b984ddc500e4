/*
 * Holds app-wide shared state as Model fields (device type, local and device version info, network
 * flag, download progress) and a queue of actions that Update runs on Unity's main thread; Awake
 * seeds the device type with "common".
 */
using System.Collections.Concurrent;
using UnityEngine;

public class ProgressData
{
    public int Progress = 0;
    public int TotalProgress = 0;
    public string PatchData = "";
}

public class ModelManager : Singleton<ModelManager>
{
    /// <summary>
    /// This is a concurrent queue so that Enqueue can be called from other threads, while only
    /// Update takes actions out of it.
    /// </summary>
    private readonly ConcurrentQueue<System.Action> _actions = new();

    public Model<DEVICE_TYPE> DeviceType = new();
    public Model<Root> LocalVersion = new();
    public Model<VersionInfo> LocalVersionInfoDB = new();
    public Model<VersionInfo> DeviceVersionInfoFirmware = new();
    public Model<VersionInfo> DeviceVersionInfoImage = new();
    public Model<VersionInfo> DeviceVersionInfoDB = new();
    public Model<bool> IsNetwork = new();
    public Model<ProgressData> ProgressData = new();
    public class DEVICE_TYPE
    {
        public string name = "";
        public string desc = "";
    }

    public void Awake()
    {
        DEVICE_TYPE deviceType = new DEVICE_TYPE
        {
            name = "common",
            desc = "NEW TOUCH MODELS"
        };
        DeviceType.Set(deviceType);
    }
    public void Enqueue(System.Action action)
    {
        // Null actions are dropped here, so the queue holds only callable work.
        if (action == null) return;
        _actions.Enqueue(action);
    }

    private void Update()
    {
        // The loop drains until the queue is empty, so an action enqueued during the drain, even
        // by another action, also runs in this same frame.
        while (_actions.TryDequeue(out var action))
        {
            action?.Invoke();
        }
    }
}
