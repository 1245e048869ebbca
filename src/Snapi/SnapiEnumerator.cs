using System;
using Symbol.PnP;

namespace Symbol.Snapi {
    internal class SnapiEnumerator : Symbol.PnP.Device.Enumerator {
        public SnapiEnumerator() { }
        private void Destroy() {
        }
        
        /// <summary>
        /// Moves forward in enumeration to the next device whose path
        /// carries the USB id substring.
        /// </summary>
        public override System.Boolean MoveNext() {
            while (base.MoveNext()) {
                // Comparison starts at character 7 of the device path and ignores case, so the id
                // substring has to sit right after that prefix.
                if (String.Compare(((Device)Current).Path, 7, Symbol.SnapiUsbConst.USB_ID_SUBSTR, 0, Symbol.SnapiUsbConst.USB_ID_SUBSTR.Length, true) == 0)
                    return true;
            }
            
            return false;
        }
        protected override void Dispose (System.Boolean disposing)
        {
            if (disposing == true)
            {
                // This class holds nothing of its own to release; base.Dispose always runs.
                try {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }

        }

    } // end class
} // end namespace
// end file
