/*
 * Formats a 48-bit address as colon-separated hex pairs, reads a GATT characteristic value as
 * UTF-8 text, and prints floating values with a dot decimal separator whatever the current
 * culture. The helpers share no state; the dot formatting lets the torque parser turn floats into
 * text and read them back with the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Wrench.API.WinUI3.Helper
{
    internal static class WrenchExtensions
    {
        /// <summary>
        /// X12 gives twelve hex digits, the regex adds a colon after every pair (eighteen
        /// characters), and Take(17) drops the final colon.
        /// </summary>
        internal static string UlongtoHex(this ulong val)
        {
            // 48:56:FF:D9:8C:FA
            return new string(Regex.Replace(val.ToString("X12"), ".{2}", "$0:").Take(17).ToArray());
        }

        internal static async Task<string> GetValueFromcharacteristic(this GattCharacteristic gattCharacteristic)
        {
            string readValue;
            GattReadResult result = await gattCharacteristic.ReadValueAsync();
            if (result.Status == GattCommunicationStatus.Success)
            {
                var reader = DataReader.FromBuffer(result.Value);
                var input = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(input);
                readValue = (Encoding.UTF8.GetString(input));
            }
            else
            {
                // Any non-success status also yields an empty string, so an empty result does not
                // tell a failed read from an empty value.
                readValue = "";
            }
            return readValue;
        }

        internal static string ToStringWithDotSeperator(this double d)
        {
            NumberFormatInfo doubleFormatInfo = new NumberFormatInfo();
            doubleFormatInfo.NumberDecimalSeparator = ".";
            return d.ToString(doubleFormatInfo);
        }

        internal static string ToStringWithDotSeperator(this float d)
        {
            NumberFormatInfo doubleFormatInfo = new NumberFormatInfo();
            doubleFormatInfo.NumberDecimalSeparator = ".";
            return d.ToString(doubleFormatInfo);
        }
    }
}
