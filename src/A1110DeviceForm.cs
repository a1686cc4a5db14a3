/*
 * A form subclass that adds no members, so all its behaviour comes from A1112DeviceForm.
 */
namespace SelviNia
{
    public class A1110DeviceForm : A1112DeviceForm
    {
        /// <summary>
        /// Passes every argument unchanged and in the same order to the base constructor.
        /// </summary>
        public A1110DeviceForm(
            System.IO.Ports.SerialPort activePort,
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
