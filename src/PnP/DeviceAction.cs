/*
 * Delegate for a handler that takes one device name string and returns nothing.
 */
namespace Symbol.PnP
{
    public delegate void DeviceAction(string name);
}
