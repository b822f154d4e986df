// Stands in for the COM interop of the USB Pro DMX widget driver: a device, so this stand-in reports no widget.
namespace DormerelDMXUsbProLib
{
    /// <summary>
    /// The driver object of the USB DMX widget; without the device there is nothing to open or read.
    /// </summary>
    public class DMXUsbPro
    {
        public int getNbDevices()
        {
            return 0;
        }

        public void open(int index)
        {
            throw new InvalidOperationException("No USB DMX widget.");
        }

        public int receive(byte[] buffer)
        {
            return 0;
        }

        public void close()
        {
        }
    }
}
