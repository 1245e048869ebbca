/*
 * Flag and option values for Windows file, SetupDi and HID calls: share modes, access rights,
 * creation dispositions, class-list filters and report kinds.
 */
namespace Symbol.WinApi {
    public enum ShareMode : uint {
        None = 0x00000000,
        Read = 0x00000001,
        Write = 0x00000002,
        ReadWrite = 0x00000003,
    }

    /// <summary>
    /// Access bits occupy the top of the 32-bit word, so ReadWrite is 0xC0000000.
    /// </summary>
    public enum AccessRights : uint {
        None = 0x00000000,
        Read = 0x80000000,
        Write = 0x40000000,
        ReadWrite = Read | Write,
        Execute = 0x20000000,
        All = 0x10000000,
    }
    
    public enum Disposition : uint {
          CreateNew = 0x00000001,
          CreateAlways = 0x00000002,
          OpenExisting = 0x00000003,
          OpenAlways = 0x00000004,
          TruncateExisting = 0x00000005,
    }
    
    /// <summary>
    /// Each value is a single bit, so values can be OR-ed; for example, Present | DeviceInterface
    /// gives 0x12.
    /// </summary>
    public enum DiGetClassFlags : uint {
        Default = 0x00000001,
        Present = 0x00000002,
        AllClasses = 0x00000004,
        Profile = 0x00000008,
        DeviceInterface = 0x00000010,
    }

    public enum HidReportType {
        HidInput = 0,
        HidOutput = 1,
        HidFeature = 2,
    }
}
