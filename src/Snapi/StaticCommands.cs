/*
 * Holds fixed two-byte output reports that switch the scanner's capture mode or pull and release
 * its trigger, ready to send as they stand.
 */
using Symbol.PnP;
using Symbol.WinApi;

namespace Symbol.Snapi {
    /// <summary>
    /// The arrays are shared statics, so writing into any element changes what every later send of
    /// that command carries.
    /// </summary>
    internal struct StaticCommands {
        /// <summary>
        /// First byte is the output report id; the second is the value sent.
        /// </summary>
        static internal byte[] DecodeMode = { SnapiConst.Report_Out_Capture_Mode, 0 };
        static internal byte[] CaptureMode = { SnapiConst.Report_Out_Capture_Mode, 1 };
        static internal byte[] VideoMode = { SnapiConst.Report_Out_Capture_Mode, 2 };
        /// <summary>
        /// Values here are not in line order: the last-acquisition request sends 4 and the
        /// last-decode request sends 3.
        /// </summary>
        static internal byte[] LastAcqReq = { SnapiConst.Report_Out_Capture_Mode, 4 };
        static internal byte[] LastDecReq = { SnapiConst.Report_Out_Capture_Mode, 3 };
        static internal byte[] OneShotMode = { SnapiConst.Report_Out_Capture_Mode, 5 };
        static internal byte[] UploadMode = { SnapiConst.Report_Out_Capture_Mode, 10 };
        static internal byte[] PullTrigger = { SnapiConst.Report_Out_Trigger_Control, 1 };
        static internal byte[] RelTrigger = { SnapiConst.Report_Out_Trigger_Control, 0 };
    }
}
