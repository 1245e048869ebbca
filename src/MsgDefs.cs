/*
 * Numeric codes for scanner parameters, scanner modes, and where an image falls within a
 * multi-image session.
 */
namespace Symbol {
    /// <summary>
    /// Short-backed, so each parameter number fits in 16 bits.
    /// </summary>
    public enum ParamIds : short {
        ImageEnhance=564,
        PrimaryTriggerMode=138,
        ClearText = 564,
        ImageUseIllum = 361,
        VideoViewfinder = 324,
    }

    public enum ScannerModes {
        LastAcquired = 6,
        LastDecode = 5,
        OneShot = 4,
        Upload = 3,
        Video = 2,
        Capture = 1,
        Decode = 0,
    }

    public enum SessionControls {
        LastInSession = 3,
        InSession = 2,
        FirstInSession = 1,
        SingleImage = 0,
    }
}
