using System;
using System.IO;
using System.Drawing;
using System.Threading;
using Symbol.PnP;
using Symbol.WinApi;
using System.Runtime.InteropServices;

namespace Symbol
{
    /// <summary>
    /// This class implements scanner control for USB SNAPI with Imaging devices.  It extends
    /// UsbSnapiScanner adding support for image capture, video and uploads.
    /// </summary>
    public partial class UsbSnapiImagingScanner : UsbSnapiScanner
    {
        // Raised with each captured image.
        public delegate void ImageHandler(Object sender, Image image);
        public event ImageHandler Image;
        protected void raise_Image(Object sender, Image image) { 
           // Copying the delegate to a local means a subscriber removed between the null check and
           // the call cannot cause a null call.
           ImageHandler handler = Image;
           if (handler != null)
              handler(sender, image);
        }

        // Raised with each video streaming image.
        public event ImageHandler Video;
        protected void raise_Video(Object sender, Image image) {
           ImageHandler handler = Video;
           if (handler != null)
              handler(sender, image);
        }
        
        // Raised with all other received bulk content.
        public delegate void UnknownBulkHandler(Object sender, UnknownBulkInfo e);
        public event UnknownBulkHandler UnknownBulk;
        protected void raise_UnknownBulk(Object sender, UnknownBulkInfo e) {
           UnknownBulkHandler handler = UnknownBulk;
           if (handler != null)
              handler(sender, e);
        }
        
        // Use Upload Progress event to know progress of upload.
        public delegate void ProgressHandler(Object sender, ProgressInfo e);
        public event ProgressHandler UploadProgress;
        protected void raise_UploadProgress(Object sender, ProgressInfo e) {
           ProgressHandler handler = UploadProgress;
           if (handler != null)
              handler(sender, e);
        }
        
        public static bool UsePolledBulkReader = false;

        // Protected data members
        protected EventWaitHandle bulkWriteEvent;
        protected NativeOverlapped bulkWriteOv;
        protected IntPtr bulkHandle;
        protected IntPtr videoHandle;
        protected bool bulkActive;                  // Are we in image mode, to know when to handle data
        protected int uploadTimeLimit;              // To control the ImageKit upload
        protected string usbPath;
        protected Thread bulkThread;
        protected Thread videoThread;                // handle's video data
        protected Thread uploadThread;
        protected Mutex uploadMutex;                // to make sure run the uploads in sequence,
                                                    // won't wait when an upload is ongoing
        protected ScannerModes currMode;            // to know what we are doing...
        
        /// <summary>
        /// Construct an IO instance for a specific USB device, identifying it to 
        /// the operating system via the given path string.
        /// </summary>
        /// <param name="usbDevicePath">
        /// The path to the USB device to open, which is a Windows resource that
        /// obtained from device enumeration.
        /// </param>
        public UsbSnapiImagingScanner(string usbDevicePath)
        {
            usbPath = usbDevicePath;
            Boolean succeeded = false;
            try
            { 
                InitCommon();
                // Find the HID device that relates to the opened USB device
                // by matching the serial numbers of both devices.
                try {
                    // A SnapiScannerIoException from a serial-number lookup is swallowed, and if
                    // no HID device matches, hidPath is not assigned here, yet the instance is
                    // still built.
                    string imageSerialNumber = GetDeviceSerialNumber(usbPath);
                    Device.Enumerator e = UsbSnapiScanner.GetDeviceEnumerator();
                    while (e.MoveNext()) {
                        Device d = (Device)e.Current;
                        if (UsbSnapiScanner.GetDeviceSerialNumber(d.Path) == imageSerialNumber)   {
                            hidPath = d.Path;
                            FillBaseInformation();
                            break;
                        }
                    }
                } 
                catch (SnapiScannerIoException)
                {
                }
                // Set only once initialization has succeeded; if anything above throws, the
                // finally block disposes the base instance before the exception leaves the
                // constructor.
                succeeded = true;

            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Construct an IO instance for a specific USB device, identifying it to 
        /// the operating system via the given path string.
        /// </summary>
        /// <param name="usbDevicePath">
        /// The path to the USB device to use, obtained from device enumeration.
        /// </param>
        public UsbSnapiImagingScanner(string usbDevicePath, string hidDevicePath) : base(hidDevicePath)
        {
            // Initialize USB instance.
            usbPath = usbDevicePath;

            Boolean succeeded = false;
            try
            {
                InitCommon();
                // Reached only when InitCommon returns; otherwise the base instance is disposed in
                // the finally block.
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Closes the scanner.
        /// </summary>
        private void Destroy() {
            Close();
        }
        
        /// <summary>
        /// The Open method should be performed on this instance prior to performing any other 
        /// operation.  It does the connections to the communications channel with the device,
        /// build-up of any resources, reading device's defaults, making any settings for the
        /// driver access to the device.
        /// </summary>
        public override void Open()
        {
            base.Open();
            try
            {
                // Open the image channel, use flag to enable overlapping
                bulkHandle = Native.CreateFile(usbPath + "\\Image", AccessRights.ReadWrite, ShareMode.ReadWrite, IntPtr.Zero, Disposition.OpenExisting, Native.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (bulkHandle == Native.INVALID_HANDLE_VALUE) {
                    throw new SnapiScannerIoException(
                        "CreateFile on " + usbPath + "\\Image" + " failed", (UInt32)Marshal.GetLastWin32Error());
                }
                videoHandle = Native.CreateFile(usbPath + "\\Video", AccessRights.ReadWrite, ShareMode.ReadWrite, IntPtr.Zero, Disposition.OpenExisting, Native.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (videoHandle == Native.INVALID_HANDLE_VALUE) {
                    throw new SnapiScannerIoException(
                        "CreateFile on " + usbPath + "\\Video" + " failed", (UInt32)Marshal.GetLastWin32Error());
                }

                // Create the thread that reads the bulk data channel
                bulkThread = new Thread(new ParameterizedThreadStart(BulkChannelThread));
                bulkThread.Name = "Image";
                bulkThread.Start(bulkHandle);
                
                // Create the thread that reads the video data channel.
                videoThread = new Thread(new ParameterizedThreadStart(BulkChannelThread));
                videoThread.Name = "Video";
                videoThread.Start(videoHandle);
            }
            catch (SnapiScannerIoException e)
            {
                // Close is needed here because the base channel, and possibly the image channel,
                // are already open when a later step fails.
                Close();
                throw e;
            }
        }

        /// <summary>
        /// Call this method to properly close a scanner stream
        /// </summary>
        public override void Close()
        {
            base.Close();
            
            // IsOpen reads only bulkHandle, so when the image channel was never opened no threads
            // exist, and the teardown stops after base.Close.
            if (IsOpen == false) return;                        // We're already closed.
                        
            // Both threads are aborted before either is joined, so they wind down together instead
            // of one after the other.
            if (bulkThread != null) bulkThread.Abort();
            if (videoThread != null) videoThread.Abort();
            if (bulkThread != null) bulkThread.Join();      // Wait until thread exits
            if (videoThread != null) videoThread.Join();      // Wait until thread exits

            // kill thread just in case it's still running
            if (uploadThread != null && uploadThread.IsAlive)
            {
                uploadThread.Abort();
                uploadThread.Join();      // Wait until thread exits
            }

            // Clean up resources
            Native.CloseHandle(bulkHandle);
            // Resetting the handle makes IsOpen false, so a later Close or Dispose returns early
            // instead of closing the handle again.
            bulkHandle = Native.INVALID_HANDLE_VALUE;

            Native.CloseHandle(videoHandle);
            videoHandle = Native.INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// Probe this instance to determine whether it is currently open.
        /// </summary>
        /// <returns>
        /// Returns true if this instance is currently open, false otherwise.
        /// </returns>
        public override bool IsOpen
        { 
            get { 
                // The video handle is not consulted, so the instance counts as open once the image
                // channel is open.
                return (bulkHandle != Native.INVALID_HANDLE_VALUE);
            }
        }

        /// <summary>
        /// This method starts an upload of an image to the scanner.  It is only possible while the
        /// scanner is in upload mode.
        /// </summary>
        /// <param name="image">
        /// A <see cref="Bitmap"/> class containing the image that needs to be uploaded.
        /// </param>
        /// <param name="control">
        /// A <see cref="SessionControls"/> specifying the instruction that needs to be applied to the session.
        /// </param>
        /// <returns>
        /// True if the operation was able to be processed, false if not.
        /// </returns>
        public bool Upload(Bitmap image, SessionControls control) {
            // currMode changes only through mode event reports, so this returns false until the
            // scanner reports Upload mode.
            if (currMode != ScannerModes.Upload) return false;
            
            uploadThread = new Thread(new ParameterizedThreadStart(UploadThread));
            uploadThread.Name = "ImageUpload";
            // Starting the thread replaces uploadThread, and the upload runs in the background
            // after this returns true.
            uploadThread.Start(new UploadImageInfo(image, control));
            return true;
        }

        /// <summary>
        /// This method starts an upload of a single image to the scanner.  It is only possible while the
        /// scanner is in upload mode.
        /// </summary>
        /// <param name="image">
        /// A <see cref="Bitmap"/> class containing the image that needs to be uploaded.
        /// </param>
        /// <returns>
        /// True if the operation was able to be processed, false if not.
        /// </returns>
        public bool Upload(Bitmap image) {
            return Upload(image, SessionControls.SingleImage);
        }

        /// <summary>
        /// This method can be used to upload an image file to an image kit image capture scanner.
        /// </summary>
        /// <param name="Filename">
        /// A <see cref="string"/> that is the full or relative absolute
        /// path to the image file.
        /// </param>
        /// <returns>
        /// True if the operation was able to be initiated, false if otherwise.
        /// </returns>
        public bool UploadElf(string Filename) {
            // File.OpenRead throws if the file cannot be opened, before any mode check. A refused
            // upload closes the file again.
            Stream ios = File.OpenRead(Filename);
            if (UploadElf(ios)) return true;
            ios.Close();
            return false;
        }
        
        /// <summary>
        /// This method can be used to upload an image to an image kit image capture scanner.
        /// </summary>
        /// <param name="ios">
        /// A <see cref="Stream"/> from the process that is to be uploaded the image
        /// kit image.
        /// </param>
        /// <returns>
        /// True if the operation was able to be initiated, false if otherwise.
        /// </returns>
        public bool UploadElf(Stream ios) {
            // Same mode rule as Upload; the stream is handed to the upload thread.
            if (currMode != ScannerModes.Upload) return false;
            
            uploadThread = new Thread(new ParameterizedThreadStart(UploadImgKitThread));
            uploadThread.Name = "ImageKitUpload";
            uploadThread.Start(ios);
            return true;
        }

        /// <summary>
        /// Get or set the ImageKit Upload time limit.  Values outside 0 to 5000 are ignored.
        /// </summary>
        /// <returns>Upload time limit</returns>
        public int UploadTimeLimit {
            get { return uploadTimeLimit; }
            // Out-of-range values leave the current limit unchanged, so 6000 is ignored and the
            // old limit stays.
            set { if (value >= 0 && value <= 5000) uploadTimeLimit = value; }
        }
        
        /// <summary>
        /// Overloaded operator== to allow checking of whether a given pathName matches
        /// this instance.
        /// </summary>
        /// <param name="name">
        /// A string device path to compare to this instance.
        /// </param>
        /// <returns>
        /// True if path name given is the same as this instance.
        /// </returns>
        public override bool op_Equality(string name) { return ((base.op_Equality(name)) || (string.Compare(name, usbPath, true) == 0)); }

        // Enumerators

        /// <summary>
        /// Static factory method to create a device enumerator for USB imaging devices.
        /// </summary>
        /// <returns>
        /// A device enumerator.
        /// </returns>
        public static new Device.Enumerator GetDeviceEnumerator() {
            // Enumerates only devices registered under the imager interface GUID.
            return new Device.Enumerator(SnapiUsbConst.USB_IMAGER_GUID);
        }

        /// <summary>
        /// Asynchronous handler that notifies subscribers of upload progress.
        /// </summary>
        /// <param name="state">
        /// A generalized object type which is always a ProgressInfo class
        /// </param>
        protected void AsyncProgress(Object state) {
            ProgressHandler handler;
            ProgressInfo info = (ProgressInfo)state;
            // Read into a local for the same reason as the raise methods: unsubscription cannot
            // null it between test and call.
            handler = UploadProgress;
            if (handler != null)
                handler(this, info);
        }
        
        /// <summary>
        /// Internal handler which receives all report reception events.  Used to track scanner mode
        /// and direct incoming bulk transfers.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="args">params</param>
        protected void OnModeChange(Object sender, EventArgs args) {
            InReportHandler rpt = (InReportHandler)args;
            // The exact type check lets through only ModeEventReport; any other report leaves the
            // mode unchanged.
            if (rpt.Report.GetType() == typeof(ModeEventReport)) {
                ScannerModes mode = ((ModeEventReport)rpt.Report).Type;
                currMode = mode;
                
                // Keep track of whether we're in image mode or not since we
                // want to ignore bulk data if we're not.
                bulkActive = (mode == ScannerModes.Capture || mode == ScannerModes.Video);
            }
        }

        // Private methods/constructors

        /// <summary>
        /// Common initialization called from overloaded constructors.
        /// </summary>
        protected void InitCommon() {                       // COMMON
            bulkHandle = Native.INVALID_HANDLE_VALUE;
            videoHandle = Native.INVALID_HANDLE_VALUE;
            bulkActive = false;
            // Decode is assumed until the scanner reports a mode event.
            currMode = ScannerModes.Decode;
            uploadTimeLimit = 0;
            uploadMutex = new Mutex();
            // Subscribing here tracks the mode from construction onward; Upload and UploadElf rely
            // on currMode, which changes only through this handler.
            Report += new EventHandler(OnModeChange);

            // An AutoReset event releases one waiter per signal, so each wait on a write consumes
            // one completion.
            bulkWriteEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            bulkWriteOv.EventHandle = bulkWriteEvent.Handle;
            bulkWriteOv.OffsetHigh = 0;
            bulkWriteOv.OffsetLow = 0;
        }

        /// <summary>
        /// Internal function to handle bulk transfers, keeping in mind the current thread of execution
        /// Image thread or Video thread.
        /// </summary>
        /// <param name="contentId">Content ID from bulk header</param>
        /// <param name="content">A stream pointing to the newly received bulk content</param>
        protected void OnBulkReceipt(int contentId, Stream content) {  
            // The reader threads are told apart only by the names "Image" and "Video" set in Open,
            // so renaming either thread changes which branch runs here.
            if (Thread.CurrentThread.Name == "Image") { 
                try {
                    // Image.FromStream throws ArgumentException for data that is not a decodable
                    // picture, which is what routes non-images on the image channel to
                    // UnknownBulk.
                    asyncOp.Post(new SendOrPostCallback(AsyncImage), System.Drawing.Image.FromStream(content));
                    return;
                } catch (ArgumentException) { 
                    // Not an image: report it as unknown bulk content
                }
                asyncOp.Post(new SendOrPostCallback(AsyncUnknown), new UnknownBulkInfo(contentId, content));
            } else {
                // If it's not an image, just discard it.
                try {
                    // On the video channel a non-image is dropped without any event.
                    asyncOp.Post(new SendOrPostCallback(AsyncVideo), System.Drawing.Image.FromStream(content));
                } catch (ArgumentException) {}
            }
        }

        /// <summary>
        /// Asynchronous handler for Async state machines, for video.
        /// </summary>
        /// <param name="state">
        /// Image to show in video notification
        /// </param>
        protected void AsyncVideo(Object state) {
            ImageHandler handler;
            Image image = (Image)state;
            handler = Video;
            if (handler != null)
                handler(this, image);
        }
        
        /// <summary>
        /// Asynchronous handler for Async state machines, for images.
        /// </summary>
        /// <param name="state">
        /// Image to show in image notification
        /// </param>
        protected void AsyncImage(Object state) {
            ImageHandler handler;
            Image image = (Image)state;
            handler = Image;
            if (handler != null)
                handler(this, image);
        }
        
        /// <summary>
        /// Asynchronous handler for Async state machines, for unknown data.
        /// </summary>
        /// <param name="state">
        /// unknown data in unknown bulk notification
        /// </param>
        protected void AsyncUnknown(Object state) {
            UnknownBulkHandler handler;
            UnknownBulkInfo unk = (UnknownBulkInfo)state;
            handler = UnknownBulk;
            if (handler != null)
                handler(this, unk);
        }
       
        /// <summary>
        /// Dispose of unmanaged resources held by this scanner handle
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            if (disposing) {
                // Close runs inside try so that base.Dispose still happens if closing throws.
                try {
                    Close();
                } finally { 
                    base.Dispose(true);
                }                
            } else
               base.Dispose(false);
        }
    } // end class
    
    // SNAPI report ids, usage codes and usage values
    internal struct SnapiConst {
        static internal byte Report_Out_Status = 1;
        static internal byte Report_Out_Aim_Control = 2;
        static internal byte Report_Out_Capture_Mode = 3;
        static internal byte Report_Out_Beep_Control = 4;
        static internal byte Report_Out_LED_Control = 5;
        static internal byte Report_Out_Scan_Control = 6;
        static internal byte Report_Out_Sleep_Control = 7;
        static internal byte Report_Out_MacroPDF_Control = 8;
        static internal byte Report_Out_Defaults_Control = 9;
        static internal byte Report_Out_Trigger_Control = 10;
        static internal byte Report_Out_Parameter_Control = 11;
        static internal byte Report_Out_Parameter_Request = 12;
        static internal byte Report_Reserved_1 = 13;
        static internal byte Report_Out_iPOS2MP_Debug = 14;
        
        // Input Reports
        static internal byte Report_In_Status = 0x21;
        static internal byte Report_In_Decode_Data = 0x22;
        static internal byte Report_In_Image_Header = 0x23;
        static internal byte Report_In_Notification = 0x24;
        static internal byte Report_In_Parameter = 0x25;
        static internal byte Report_In_LargeDecode_Data = 0x26;
        static internal byte Report_In_Image_Decode_Result = 0x28;

        // Some SNAPI Report ID Numbers
        static internal byte SNAPI_Report_Feature_Software_Version = 49;
        static internal byte SNAPI_Report_Feature_Supported_Modes = 53;
        static internal byte SNAPI_Report_Feature_ImageKit_Revision = 54;
    
        // Event structs usage codes
        static internal byte Usage_Opcode = 17;
        static internal byte Usage_Modifier = 18;
        static internal byte Usage_Length = 19;
        static internal byte Usage_Data = 20;
        static internal byte Usage_Struct_Type = 21;
        static internal byte Usage_Pkt_Num = 22;
        static internal byte Usage_Total_Pkts = 23;
        static internal byte Usage_Codetype = 24;
        static internal byte Usage_Image_Type = 25;
        static internal byte Usage_Image_Encoding = 26;
        static internal byte Usage_Image_BPP = 27;
        static internal byte Usage_Image_Width = 28;
        static internal byte Usage_Image_Height = 29;
        static internal byte Usage_Event_Type = 30;
    
        // Values of usages
        // Event usage values
        static internal byte Event = 1;
        static internal byte Event_Powerup = 1;
        static internal byte Event_Decode = 2;
        static internal byte Event_Param_Defaults = 3;
        static internal byte Event_Param_Entry_Err = 4;
        static internal byte Event_Param_Num_Expected = 5;
        static internal byte Event_Param_Stored = 6;
        static internal byte Event_Trigger = 7;
        static internal byte Event_Mode_Decode = 16;
        static internal byte Event_Mode_Image = 17;
        static internal byte Event_Mode_Video = 18;
        static internal byte Event_Mode_Upload = 19;

        // Param status usage information
        static internal byte Param_All_Written = 1;
        static internal byte Param_None_Written = 2;
        static internal byte Param_Some_Written = 3;
    
        // Decode Result status usage information
        static internal byte DecRes_Decoded = 0;
        static internal byte DecRes_NoDecode = 1;
        static internal byte DecRes_Timeout = 2;
        static internal byte DecRes_ImageFailure = 3;
        static internal byte DecRes_ImageKitError = 4;
        
    } // end struct
    
    // For a description of the subclasses and functions, see the SNAPI
    // specification.


    // class hierarchy
    // InReport
    //      EventReport
    internal abstract class InReport {
        protected byte reportId;
        protected byte[] response;                   // How to respond, if required.

        public Boolean RequiresResponse { get { return (response != null); } }
        public byte[] Response { get { return response; } }
        
        public void SetResponse(ReportStatusType status) {
            // Only valid when RequiresResponse is true; reports built without a status have a null
            // response.
            response[2] = (byte)status;
        }

        protected InReport(byte id, ReportStatusType status) {
            reportId = id;
            // Reply layout: byte 0 is the status report id, byte 1 the id being acknowledged,
            // byte 2 the status (SetResponse rewrites this later) and byte 3 zero.
            byte[] resp = new byte[4];
            resp[0] = SnapiConst.Report_Out_Status;
            resp[1] = reportId;
            resp[2] = (byte)status;
            resp[3] = 0;
            response = resp;
        }
        // Constructor for No Response reports
        protected InReport(byte id) {
            reportId = id;
            response = null;
        }
    }    
    
    internal class EventReport : InReport {   
        private byte type;
        public EventReport(byte code) : base(SnapiConst.Report_In_Notification, ReportStatusType.Success)
        { 
            type = code;
        }        
        
        public byte Type { get { return type; } }
    }    
    internal class ModeEventReport : EventReport {   
        private ScannerModes type;

        public ModeEventReport(byte code) : base(code)
        { 
            // Codes 16 to 19 map to the ScannerModes value code minus 16, so the four mode
            // constants must stay consecutive and in the same order as the enum.
            type = (ScannerModes)(code - SnapiConst.Event_Mode_Decode);
        }        
        
        /// <summary>
        /// Describes a change in the SNAPI 'Mode'.
        /// </summary>
        public ScannerModes Type { get { return type; } }
    }
    
    internal class ParamEventReport : EventReport {   
        public enum EventType {
            ParamStored = 3,
            ParamNumExpected = 2,
            ParamEntryError = 1,
            ParamDefaults = 0
        }              
        private EventType type;

        public ParamEventReport(byte code) : base(code)
        { 
            // Codes 3 to 6 map to 0 to 3 by subtracting Event_Param_Defaults, matching the enum
            // values declared above.
            type = (EventType)(code - SnapiConst.Event_Param_Defaults);
        }        
        
        public EventType Type { get { return type; } }
    }       
    
    internal class MiscEventReport : EventReport {   
        public enum EventType {
            Trigger = 2,
            Decode = 1,
            PowerUp = 0
        }              
        private EventType type;

        public MiscEventReport(byte code) : base(code)
        { 
            // Any other code leaves type at its default, PowerUp; ParseReport only passes 1, 2 or
            // 7.
            if (code == SnapiConst.Event_Powerup)
                type = EventType.PowerUp;
            else if (code == SnapiConst.Event_Decode)
                type = EventType.Decode;
            else  if (code == SnapiConst.Event_Trigger)
                type = EventType.Trigger;
        }        
        
        public EventType Type { get { return type; } }
    }       
    
    // end event reports
    
    // StatusInReport : simple ones like Beep, Linger, etc.
    internal partial class StatusInReport : InReport
    {
        private byte cmd_status;
        
        public byte Id { get { return reportId; } }
        public byte Status { get { return cmd_status; } }
    }    
    internal class ParamStatusInReport : StatusInReport {
        private byte param_status;
        private Boolean some_unknowns;
        private Boolean some_coerced;

        public ParamStatusInReport(byte id, byte status, byte flags) : base(id, status) {
            // The low nibble is the parameter status, bit 4 flags unknown parameters and bit 5
            // flags coerced ones; for example, flags 0x23 gives status 3, no unknowns and coerced
            // set.
            param_status = (byte)(flags & 0x0F);
            some_unknowns = ((flags >> 4) & 0x01) != 0;
            some_coerced = ((flags >> 5) & 0x01) != 0;
        }
        
        public Boolean HadUnknowns { get { return some_unknowns; } }
        public Boolean HadCoerced { get { return some_coerced; } }
    }
    
    // Default...
    internal class UnknownInReport : InReport {
        public UnknownInReport(byte id) : base(id, ReportStatusType.Rejected) {
        }
    }
    
    
    /// <summary>
    /// A single incoming decode data packet, numbered within its set of packets.
    /// </summary>
    internal class DecodeInReport : InReport {
        protected int n;
        protected int m;
        protected int type;
        protected byte[] data;
        
        public DecodeInReport(byte id, int packetNum, int numPackets, int codeType, byte[] raw) : base(id, ReportStatusType.Failure) {
            // packetNum is zero-based and n is one-based, so packet 2 of 3 gives n = 3 and
            // IsComplete.
            n = packetNum + 1;
            m = numPackets;
            // Only the low byte of the code type is kept: 0x0103 becomes 3.
            type = codeType & 0xFF;
            data = raw;
        }       
                
        public Boolean IsComplete { get { return (n == m); } }
        public Boolean IsFirst { get { return (n == 1); } }
        public int Length { get { return data.Length; } }           // Give the length of this particular packet's data
        public int Symbology { get { return type; } }        
        public void CopyTo(byte[] dest, int index) { data.CopyTo(dest, index); }
    }    
    
    internal partial class ImageDecodeInReport : DecodeInReport
    {
        int usec;
        int status;
        
        public int DecodeTime { get { return usec; } }        
        public int Status { get { return status; } }
    }        
    
    // What clients get to respond to a report reception.
    internal class InReportHandler : EventArgs {
        private InReport report;
        public InReportHandler(InReport report_) { report = report_; }
        public InReport Report { get { return report; } }
    }
    
    // No instances needed for this factory...
    /// <summary>
    /// Parses incoming reports for SNAPI+Imaging.
    /// </summary>
    internal struct InReportFactory {
        /// <summary>
        /// Parses an incoming packet and casts into the appropriate report.
        /// </summary>
        /// <returns>
        /// An InReport reference
        /// </returns>
        public static InReport ParseReport(byte[] packet, int packetLen) {
            byte[] tmp;
            byte b;
            byte reportId;
            byte[] data;
            int usec;
            reportId = packet[0];
            // Each case number is the report id minus 0x21, so case n handles id 0x21 + n; ids
            // below 0x21 fall to UnknownInReport.
            switch (reportId - 0x21) {
                case 0:             // 0x21 Status reports (0x21).
                    // Byte 1 holds the id of the output report being answered; the reply to
                    // Report_Out_Parameter_Control carries flags in byte 3.
                    b = packet[1];
                    if (b == SnapiConst.Report_Out_Parameter_Control) // Parameter report
                        return new ParamStatusInReport(b, packet[2], packet[3]);
                    return new StatusInReport(b, packet[2]);
                case 1:             // 0x22 Decode data.
                    // Layout: byte 1 is the total packet count, byte 2 the zero-based packet
                    // number, byte 3 the data length, bytes 4-5 the little-endian code type, and
                    // the data starts at byte 6.
                    int dLen = packet[3];
                    if (!InPacket(packet, packetLen, 6, dLen))
                        break;
                    data = new byte[dLen];
                    Array.Copy(packet, 6, data, 0, dLen);
                    int cType = packet[4] + (packet[5] << 8);
                    return new DecodeInReport(packet[0], packet[2], packet[1], cType, data);
                case 2:             // 0x23 Image data.
                    // Ids 0x23, 0x25 and 0x27 are not parsed and become UnknownInReport, which
                    // replies Rejected.
                    break;
                case 3:             // 0x24 Event report.
                    b = packet[1];
                    if (b >= SnapiConst.Event_Mode_Decode && b <= SnapiConst.Event_Mode_Upload)
                        return new ModeEventReport(b);
                    if (b >= SnapiConst.Event_Param_Defaults && b <= SnapiConst.Event_Param_Stored)
                        return new ParamEventReport(b);
                    if (b == SnapiConst.Event_Powerup || b == SnapiConst.Event_Decode || b == SnapiConst.Event_Trigger)
                        return new MiscEventReport(b);
                    return new EventReport(b);
                case 4:             // 0x25 Parameter response.
                    break;
                case 5:             // 0x26 Larger decode data
                    // Layout: bytes 1-2 are the total packet count, bytes 3-4 the packet number
                    // and byte 5 the length, with the data at byte 6.
                    dLen = packet[5];
                    // The code type is read from bytes 6-7, where the data copy also starts, so
                    // the second check makes sure both bytes exist even when dLen is below 2.
                    if (!InPacket(packet, packetLen, 6, dLen) || !InPacket(packet, packetLen, 6, 2))
                        break;
                    data = new byte[dLen];
                    Array.Copy(packet, 6, data, 0, dLen);
                    cType = packet[6] + (packet[7] << 8);
                    int n = packet[3] + (packet[4] << 8);
                    int m = packet[1] + (packet[2] << 8);
                    return new DecodeInReport(packet[0], n, m, cType, data);
                case 6:             // 0x27 Size for large decode
                    break;

                case 7:             // 0x28 Image decoding done    
                    // Bytes 3-4 give the frame number; frame 0 carries the time in bytes 9-12, the
                    // status in byte 6 and, on status 0, packet[5] data bytes from offset 13.
                    int frame = packet[3] + (packet[4] << 8);
                    if (frame == 0) {
                        usec = Unpack32(packet, 9);
                        int status = packet[6];
                        if (status == 0) {
                            if (!InPacket(packet, packetLen, 13, packet[5]))
                                break;
                            tmp = new byte[packet[5]];
                            Array.Copy(packet, 13, tmp, 0, tmp.Length);	// Get the image, assume it's sent in a single pkt
                            return new ImageDecodeInReport(packet[0], 0, Unpack16(packet,1), Unpack16(packet,7), usec, tmp);
                        } else 
                            return new ImageDecodeInReport(packet[0], status, usec);
                    } else {
                        // Later frames carry only packet[5] data bytes starting at offset 6.
                        if (!InPacket(packet, packetLen, 6, packet[5]))
                            break;
                        data = new byte[packet[5]];
                        Array.Copy(packet, 6, data, 0, packet[5]);
                        return new ImageDecodeInReport(packet[0], frame, Unpack16(packet, 1), data);
                    }
            }
            return new UnknownInReport(reportId);       // Unsupported or unknown reports.
        }
        
        static private bool InPacket(byte[] packet, int packetLen, int offset, int count) {
            // The shorter of the reported length and the buffer bounds every copy, so a length
            // byte larger than the data received cannot read past the buffer.
            int limit = Math.Min(packetLen, packet.Length);
            // Example: with packetLen 64 and offset 6, a count of 58 ends exactly at 64 and
            // passes, while 59 fails.
            return count >= 0 && offset + count <= limit;
        }
        
        static private int Unpack16(byte[] ar, int offset) {
            // Little-endian: bytes 0x34, 0x12 give 0x1234.
            return ar[offset] + (ar[offset+1] << 8);
        }
        
        static private int Unpack32(byte[] ar, int offset) {
            // Little-endian. When the byte at offset+3 is 0x80 or above, the int result is
            // negative.
            return ar[offset] + (ar[offset+1] << 8) + (ar[offset+2] << 16) + (ar[offset+3] << 24);
        }
    }
    
    internal class UploadImageInfo {
        private Bitmap image;
        private SessionControls sessionControl;
        
        public UploadImageInfo(Bitmap theImage, SessionControls sessControl) {
            image = theImage;
            sessionControl = sessControl;
        }
        
        public Bitmap Image { get { return image; } }
        public SessionControls SessionControl { get { return sessionControl; } }
    }    
} 
