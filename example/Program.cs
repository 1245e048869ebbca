/*
 * Prefers an imaging scanner by enumerating the imaging interfaces before the SNAPI ones, then
 * builds the class that matches where the chosen path came from. Handlers are attached before
 * Open, so no early decode is missed, and the main thread only sleeps while decodes and images
 * arrive through the events.
 */
using System;
using System.Text;
using System.Threading;
using Symbol;
using Symbol.PnP;

// Lists the scanners, opens the first (an imaging one where there is one), prints its serial number
// and software version, then each decode and the size of each image for the seconds given.
class Program
{
    static void Main(string[] args)
    {
        // int.Parse throws on a non-numeric argument.
        int seconds = args.Length > 0 ? int.Parse(args[0]) : 10;
        string first = null;
        // Set only when first came from the imaging enumeration. It decides which class is built
        // and guards the Image cast below.
        bool imaging = false;
        Device.Enumerator e = UsbSnapiImagingScanner.GetDeviceEnumerator();
        while (e.MoveNext())
        {
            Console.WriteLine("Imaging scanner: " + ((Device)e.Current).Path);
            if (first == null)
            {
                first = ((Device)e.Current).Path;
                imaging = true;
            }
        }
        e = UsbSnapiScanner.GetDeviceEnumerator();
        while (e.MoveNext())
        {
            Console.WriteLine("SNAPI scanner: " + ((Device)e.Current).Path);
            if (first == null)
                first = ((Device)e.Current).Path;
        }
        if (first == null)
        {
            Console.WriteLine("No scanner found");
            return;
        }

        using (UsbSnapiScanner scanner = imaging ? new UsbSnapiImagingScanner(first) : new UsbSnapiScanner(first))
        {
            Console.WriteLine("Serial number: " + scanner.SerialNumber);
            Console.WriteLine("Software version: " + scanner.SoftwareVersion);
            scanner.Decode += (sender, d) => Console.WriteLine("Decode: symbology " + d.Symbology + ", " + Encoding.ASCII.GetString(d.Data));
            if (imaging)
                ((UsbSnapiImagingScanner)scanner).Image += (sender, image) => Console.WriteLine("Image: " + image.Width + " x " + image.Height);
            scanner.Open();
            // With no argument this is 10 × 1000 = 10000 ms before Close.
            Thread.Sleep(seconds * 1000);
            scanner.Close();
        }
    }
}
