using Symbol.PnP;
using Symbol.WinApi;

namespace Symbol.Snapi {
    internal struct StaticCommands {
        /// <summary>
        /// First byte is the output report id (3 selects capture mode, 10 trigger control); the
        /// second is the value sent.
        /// </summary>
        static internal byte[] DecodeMode = { 3, 0 };
        static internal byte[] CaptureMode = { 3, 1 };
        static internal byte[] VideoMode = { 3, 2 };
        static internal byte[] LastAcqReq = { 3, 4 };
        static internal byte[] LastDecReq = { 3, 3 };
        static internal byte[] OneShotMode = { 3, 5 };
        static internal byte[] UploadMode = { 3, 10 };
        static internal byte[] PullTrigger = { 10, 1 };
        static internal byte[] RelTrigger = { 10, 0 };
    }
}
