/*
 * Wraps one System.IO.Ports serial connection behind ISerialPortService. Connect opens the port
 * and subscribes to its DataReceived event; each burst of incoming text is read with ReadExisting
 * and raised again as the string DataReceived event, and SendData writes CRLF-terminated lines.
 * ConnectionStatusChanged carries no status, so listeners read IsConnected. GetDevicePidAndVid
 * queries WMI on its own and needs no open port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace ToolSync.Services
{
    public class SerialPortService : ISerialPortService
    {
        private SerialPort _serialPort;
        private string receivedData;
        public string SerialNumber;

        public event EventHandler<string> DataReceived;
        public event EventHandler ConnectionStatusChanged;

        public IEnumerable<string> GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        public void Connect(string portName, int baudRate)
        {
            // A second Connect while a port is open is ignored, so call Disconnect first to change
            // port or baud rate.
            if (IsConnected)
            {
                return;
            }

            try
            {
                _serialPort = new SerialPort(portName, baudRate)
                {
                    ReadBufferSize = 16384 // 16KB to handle burst data
                };
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine($"{e}: The COM port is in use by another process. Please try again later.");
            }

            // Raised even when opening failed, so handlers must check IsConnected rather than
            // assume a connection.
            OnConnectionStatusChanged();
        }

        public void Disconnect()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
                _serialPort.DataReceived -= SerialPort_DataReceived;
                _serialPort = null;
                OnConnectionStatusChanged();
            }
        }

        public void SendData(string data)
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                // Appends CR LF to every message, so callers pass the bare command.
                _serialPort.Write($"{data}\r\n");
            }
        }

        /// <summary>
        /// SerialPort raises this on a worker thread, not the UI thread, so DataReceived handlers
        /// must marshal to the dispatcher before touching UI. One message may arrive split across
        /// several events, because ReadExisting returns only what is buffered so far. The port is
        /// taken from the sender, since Disconnect may close it and clear the field meanwhile;
        /// a port closed before the read has nothing left to raise.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                receivedData = ((SerialPort)sender).ReadExisting();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            OnDataReceived(receivedData);
        }

        private void OnDataReceived(string data)
        {
            DataReceived?.Invoke(this, data);
        }

        private void OnConnectionStatusChanged()
        {
            ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetDevicePidAndVid(string portName)
        {
            // Backslashes and single quotes are escaped because the port name goes inside a quoted
            // WQL string literal.
            string escapedPortName = portName?.Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_SerialPort WHERE DeviceID='{escapedPortName}'"))
            {
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    string pnpDeviceId = obj.GetPropertyValue("PNPDeviceID").ToString();
                    // An ID of the form USB\VID_xxxx&PID_yyyy\serial splits into three segments,
                    // and its second segment split on '&' gives "VID: VID_xxxx, PID: PID_yyyy".
                    string[] deviceIds = pnpDeviceId.Split('\\');

                    if (deviceIds.Length >= 3)
                    {
                        string[] vidPidArray = deviceIds[1].Split('&');

                        if (vidPidArray.Length >= 2)
                        {
                            string vid = vidPidArray[0];
                            string pid = vidPidArray[1];
                            return $"VID: {vid}, PID: {pid}";
                        }
                    }
                }
                // Also returned when a matching port's ID has fewer than three segments or no '&'
                // in its second segment.
                return "Device not found.";
            }
        }

        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;
        string ISerialPortService.SerialNumber => SerialNumber;
    }
}
