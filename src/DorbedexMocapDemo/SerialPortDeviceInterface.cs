/*
 * Describes a device by its identifier and DataManager; the serial-port variant also carries its
 * SerialPort.
 */
using System.IO.Ports;

public interface IDeviceInfo
{
    string deviceId { get; set; }
    DataManager dataManager { get; set; }
}

internal struct SerialPortInfo : IDeviceInfo
{
    public string deviceId { get; set; }
    public DataManager dataManager { get; set; }
    public SerialPort sp;
}
