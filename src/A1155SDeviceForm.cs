/*
 * A form subclass that adds no members, so all its behaviour comes from A1155DeviceForm.
 */
namespace SelviNia
{
    public class A1155SDeviceForm : A1155DeviceForm
    {
        /// <summary>
        /// Passes every argument unchanged and in the same order to the base constructor, including
        /// a null activePort.
        /// </summary>
        public A1155SDeviceForm(
            System.IO.Ports.SerialPort? activePort,
            string com,
            int slaveId,
            int baud,
            System.IO.Ports.Parity parity,
            System.IO.Ports.StopBits stopBits,
            int timeoutMs,
            string productHint)
            : base(activePort, com, slaveId, baud, parity, stopBits, timeoutMs, productHint)
        {
        }
    }
}
