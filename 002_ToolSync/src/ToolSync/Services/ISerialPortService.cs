/*
 * Describes a serial port link: listing ports, connecting at a baud rate, sending text, and events
 * for incoming text and connection changes.
 */
namespace ToolSync.Services;

public interface ISerialPortService
{
    IEnumerable<string> GetAvailablePorts();
    void Connect(string portName, int baudRate);
    void Disconnect();
    void SendData(string data);
    string GetDevicePidAndVid(string portName);
    event EventHandler<string>? DataReceived;
    event EventHandler? ConnectionStatusChanged;
    bool IsConnected { get; }
    string SerialNumber { get; }
}
