/*
 * Device kinds named in a BroadcastHeader's Type field.
 */
namespace Symbol.WinApi {
    public enum DeviceType {
        OEM = 0x00,
        DeviceNode = 0x01,
        Volume = 0x02,
        Port = 0x03,
        Net = 0x04,
        Interface = 0x05,
    }
}
