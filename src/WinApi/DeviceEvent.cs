/*
 * Windows device-change event codes, running from arrival at 0x8000 to custom events at 0x8006.
 */
namespace Symbol.WinApi {
    public enum DeviceEvent {
        Arrival = 0x8000,
        QueryRemove = 0x8001,
        QueryRemoveFailed = 0x8002,
        RemovePending = 0x8003,
        RemoveComplete = 0x8004,
        Custom = 0x8006,
        Specific = 0x8005,
    }
}
