/*
 * Reads identity values from the connected wrench and writes its asset tag. Each method first
 * checks its callback, then hands a two-character identifier to the shared
 * WrenchBluetoothConnector.Instance and relays the connector's result. Every read follows one
 * shape: when the ErrorCheck has HasError set, the caller gets null plus that error; otherwise the
 * raw text is passed on, or first converted to an enum name, a decimal or a category. The category
 * read goes through WrenchSettingsReadManager instead and maps the numeric model onto ranges. The
 * firmware read and the asset-ID write check their input locally and can answer through the
 * callback without contacting the connector.
 */
namespace Wrench.API.WinUI3.Bluetooth
{
    using System;
    using System.Globalization;
    using System.Linq;
    using Wrench.API.WinUI3.Helper;
    using Wrench.API.WinUI3.Models;
    using static Wrench.API.WinUI3.Protocal.ProtocolValues;

    /// <summary>
    /// Wrench identification operation helps to read and write settings between application and physical wrench.
    /// </summary>
    public class WrenchIdentificationManager
    {
        /// <summary>
        /// This api reads wrench model ID.
        /// </summary>
        /// <param name="readCallback">Wrench model ID reading response.</param>
        public void ReadWrenchModelID(Action<string, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                // A null callback is rejected at once, before any request is sent, because results
                // can only be delivered through it; every public method here starts the same way.
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "31",
                (val, b) =>
            {
                // The connector's callback supplies the returned text and an ErrorCheck, and the
                // text is only looked at when HasError is false.
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // Trims the text, parses it as an integer, then looks up the WrenchModelId
                    // member with that numeric value. For example, " 5 " becomes 5 and yields that
                    // member's name, or null if no member has the value 5. Text that is not an
                    // integer makes Convert.ToInt32 throw FormatException inside the callback.
                    readCallback(Enum.GetName(typeof(WrenchModelId), Convert.ToInt32(val.Trim())), b);
                }
            });
        }

        /// <summary>
        /// Gets the wrench model number.
        /// </summary>
        /// <param name="readCallback">Wrench model number reading response.</param>
        public void ReadWrenchModelNumber(Action<string, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "36",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // The model number is passed on as the untrimmed text the connector returned.
                    readCallback(val, b);
                }
            });
        }

        /// <summary>
        /// Gets the wrench firmware number.
        /// </summary>
        /// <param name="readCallback">Wrenc firmware reading response.</param>
        public void ReadWrenchFirmwareNumber(Action<string, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            if (WrenchBluetoothConnector.Instance.FirmwareVersion < new Version("1.6.0.0"))
            {
                // The refusal comes back through the callback with a null value, so the caller
                // handles it like a connector error, and no request is sent.
                readCallback(null, new ErrorCheck() { Error = WrenchConstants.Messages.FirmwareVersionValidation, HasError = true });
            }
            else
            {
                WrenchBluetoothConnector.Instance.ReadData(
                    "37",
                    (val, b) =>
                {
                    if (b.HasError)
                    {
                        readCallback(null, b);
                    }
                    else
                    {
                        readCallback(val, b);
                    }
                });
            }
        }

        /// <summary>
        /// This gets the ble protocol version.
        /// </summary>
        /// <param name="readCallback">ble protocol version reading response.</param>
        public void ReadBleProtocolVersion(Action<decimal?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "41",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // InvariantCulture makes the dot the decimal separator whatever the user's
                    // locale, so " 2.1" becomes 2.1m even on a system whose culture uses a comma.
                    readCallback(Convert.ToDecimal(val.Trim(), CultureInfo.InvariantCulture), b);
                }
            });
        }

        /// <summary>
        /// Gets the wrench serial number.
        /// </summary>
        /// <param name="readCallback">wrench serial number reading response.</param>
        public void ReadWrenchSerialNumber(Action<string, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "30",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    readCallback(val, b);
                }
            });
        }

        /// <summary>
        /// Gets the wrench category.
        /// </summary>
        /// <param name="readCallback">Wrench category reading response.</param>
        public void ReadWrenchCategory(Action<WrenchCategory?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // The category comes from the numeric model ID read by WrenchSettingsReadManager's
            // internal method, not from the enum name that ReadWrenchModelID returns.
            var readWrenchSettings = new WrenchSettingsReadManager();
            readWrenchSettings.ReadWrenchModelIDInternal(
                (modelNumber, b) =>
                {
                    if (b.HasError)
                    {
                        readCallback(null, b);
                    }
                    else
                    {
                        // The starting UNKNOWN is replaced by whichever branch below matches.
                        WrenchCategory? valvCategory = WrenchCategory.UNKNOWN;
                        // 22 and 23 are tested before the range checks, because they would
                        // otherwise fall into the below-30 Standard range.
                        if (modelNumber == 22 || modelNumber == 23)
                        {
                            valvCategory = WrenchCategory.StandardCTECHB;
                        }
                        else if (modelNumber < 30)
                        {
                            // Reached for every other value under 30, including zero and
                            // negatives; for example, 25 gives Standard.
                            valvCategory = WrenchCategory.Standard;
                        }
                        else if (modelNumber < 40)
                        {
                            valvCategory = WrenchCategory.Screwdriver;
                        }
                        else if (modelNumber < 50)
                        {
                            // The 40 to 49 range has no category and stays UNKNOWN, for example
                            // 45.
                            valvCategory = WrenchCategory.UNKNOWN;
                        }
                        else if (modelNumber < 60)
                        {
                            valvCategory = WrenchCategory.MicroCTECH;
                        }
                        else if (modelNumber < 70)
                        {
                            valvCategory = WrenchCategory.CTM;
                        }
                        else if (modelNumber < 90)
                        {
                            // Values 70 through 89 all map to EBT; 90 and above fall through to
                            // UNKNOWN.
                            valvCategory = WrenchCategory.EBT;
                        }
                        else
                        {
                            valvCategory = WrenchCategory.UNKNOWN;
                        }

                        readCallback(valvCategory, b);
                    }
                });
        }

        /// <summary>
        /// Gets the wrench asset ID.
        /// </summary>
        /// <param name="readCallback">Wrench asset ID reading response.</param>
        public void ReadWrenchAssetID(Action<string, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "11",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    readCallback(val, b);
                }
            });
        }

        /// <summary>
        /// Writes the wrench asset ID.
        /// </summary>
        /// <param name="writeCallback">Wrench asset ID writing response.</param>
        /// <param name="wrenchAssetID">Wrench asset id.</param>
        public void WriteWrenchAssetID(Action<ErrorCheck> writeCallback, string wrenchAssetID)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            if (wrenchAssetID == null)
            {
                throw new ArgumentNullException(nameof(wrenchAssetID));
            }

            // Count() enumerates the characters, so 15 characters are accepted and 16 are refused
            // without contacting the wrench. An empty string is sent as it is.
            if (wrenchAssetID.Count() > 15)
            {
                writeCallback(new ErrorCheck() { HasError = true, Error = "Wrench assetID length should be in a range of 0 to 15" });
            }
            else
            {
                // The ID is uppercased with the invariant culture before sending, so "ab-1" is
                // written as "AB-1".
                WrenchBluetoothConnector.Instance.WriteData(
                    "11",
                    wrenchAssetID.ToUpperInvariant(),
                    (val, b) =>
                    {
                        if (b.HasError)
                        {
                            // Connection and firmware-usage errors are passed on unchanged. Any
                            // other failure from the connector reaches the caller as a
                            // disallowed-character message, which replaces the connector's own
                            // text.
                            if (b.Error == WrenchConstants.Messages.BluetoothConnectionValidation || b.Error == WrenchConstants.Messages.ApiUsageFirmwareValidation)
                            {
                                writeCallback(b);
                            }
                            else
                            {
                                writeCallback(new ErrorCheck() { HasError = true, Error = "Allowable characters in wrench assetID string are [0-9], [A-Z],’ ‘ (space), or any of: #_%’()+,-." });
                            }
                        }
                        else
                        {
                            // On success the connector's ErrorCheck is passed on, and the returned
                            // value is not used.
                            writeCallback(b);
                        }
                    });
            }
        }
    }
}
