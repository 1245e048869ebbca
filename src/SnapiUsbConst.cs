using System;

namespace Symbol {
    // USB identification of SNAPI scanners
    internal struct SnapiUsbConst {
        // Follows the "\\?\hid" prefix of a HID device path: the scanner vendor's USB id.
        static internal string USB_ID_SUBSTR = "#vid_05e0";

        // Device interface class of the imaging (bulk) channel.
        static internal Guid USB_IMAGER_GUID = new Guid("9c1a6a7a-ac6b-4cf2-b498-14cf12eef356");
    }
}
