/*
 * Reads and writes the wrench's calibration settings through the shared WrenchBluetoothConnector
 * instance. Each setting lives under a fixed key string, and the matching read and write use the
 * same key. Every method checks its callback, sends one ReadData or WriteData request and returns
 * at once; the result arrives later in the callback. Reads turn the text reply into an enum, a
 * number, a date or a CalibrationCycleOption, and writes format values as fixed-width digit
 * strings. No state is kept between calls.
 */
using System;
using System.Globalization;
using Wrench.API.WinUI3.Models;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

namespace Wrench.API.WinUI3.Bluetooth
{
    /// <summary>
    /// Provides configuration and parameter managing functions over bluetooth for monitoring calibration interval and candencies of the wrench.
    /// </summary>
    public class WrenchCalibrationManager
    {
        #region Public Functions

        /// <summary>
        /// Reads calibration interval to start firing warning messages.
        /// </summary>
        /// <param name="readCallback">Action method is invoked when Operation is completed.</param>
        public void ReadCalibrationInterval(Action<CalibrationInterval?, ErrorCheck> readCallback)
        {
            // A null callback throws at once, before any request goes to the tool.
            if (readCallback is null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("02", (val, b) =>
            {
                // On a failed read the callback gets null with the same ErrorCheck, so callers
                // must check HasError before using the value.
                if (b.HasError)
                {
                    readCallback(null, b);
                    return;
                }
                // The reply is parsed as a decimal integer and cast straight to the enum, with no
                // check that it names a defined member.
                readCallback((CalibrationInterval)Convert.ToInt32(val), b);
            });
        }

        /// <summary>
        /// Reads calibration warning duration in Days.
        /// </summary>
        /// <param name="readCallback">Action method is invoked when Operation is completed.</param>
        public void ReadCalibrationWarningDays(Action<CalibrationWarningDays?, ErrorCheck> readCallback)
        {
            if (readCallback is null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // This is the same key that WriteCalibrationWarningDays writes; the decimal reply is
            // cast directly to CalibrationWarningDays.
            WrenchBluetoothConnector.Instance.ReadData("12", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                    return;
                }
                readCallback((CalibrationWarningDays)Convert.ToInt32(val), b);
            });
        }

        /// <summary>
        /// Reads calibration cycle option.
        /// </summary>
        /// <param name="readCallback">Action method is invoked when Operation is completed.</param>
        public void ReadCalibrationCycleOption(Action<CalibrationCycleOption, ErrorCheck> readCallback)
        {
            if (readCallback is null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("17", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                    return;
                }

                // The reply holds two fixed four-digit fields, warning count first: "01000250"
                // gives WarningCount 100 and LockCount 250, the same layout
                // WriteCalibrationCycleOption sends.
                string warningCount = val.Substring(0, 4);
                string lockCount = val.Substring(4, 4);
                var calibrationCycleOption = new CalibrationCycleOption()
                {
                    WarningCount = Convert.ToInt32(warningCount),
                    LockCount = Convert.ToInt32(lockCount)
                };
                readCallback(calibrationCycleOption, b);
            });
        }

        /// <summary>
        /// Reads date of last calibration performed.
        /// </summary>
        /// <param name="readCallback">Action method is invoked when Operation is completed.</param>
        public void ReadLastCalibrationDate(Action<DateTime?, ErrorCheck> readCallback)
        {
            if (readCallback is null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("32", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                    return;
                }
                // The date must be day, month and four-digit year separated by literal slashes.
                // The quoted slashes and the invariant culture keep the parse independent of the
                // user's regional date settings, and a reply in any other shape makes ParseExact
                // throw inside the callback.
                readCallback(DateTime.ParseExact(val, "dd'/'MM'/'yyyy", CultureInfo.InvariantCulture), b);
            });
        }

        /// <summary>
        /// Reads cycles counter since last calibration performed.
        /// </summary>
        /// <param name="readCallback">Action method is invoked when Operation is completed.</param>
        public void ReadCyclesSinceLastCalibration(Action<int?, ErrorCheck> readCallback)
        {
            if (readCallback is null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("35", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                    return;
                }
                // Trim lets the count arrive padded with spaces, such as "  42", before it is
                // parsed as a decimal number.
                readCallback(Convert.ToInt32(val.Trim()), b);
            });
        }

        /// <summary>
        /// Writes calibration interval to start firing warning messages.
        /// </summary>
        /// <param name="writeCallback">Action method is invoked when Operation is completed.</param>
        /// <param name="calibrationInterval">Enum of calibration interval</param>
        public void WriteCalibrationInterval(Action<ErrorCheck> writeCallback, CalibrationInterval calibrationInterval)
        {
            if (writeCallback is null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            // The enum's numeric value is sent as at least two digits, so 6 goes out as "06". The
            // reply text is ignored and only the ErrorCheck reaches the caller.
            WrenchBluetoothConnector.Instance.WriteData("02", Convert.ToInt32(calibrationInterval).ToString("00"), (val, b) =>
            {
                writeCallback(b);
            });
        }

        /// <summary>
        /// Writes calibration warning duration in Days.
        /// </summary>
        /// <param name="writeCallback">Action method is invoked when Operation is completed.</param>
        /// <param name="calibrationWarningDays">Enum of calibration warning duration in Days</param>
        public void WriteCalibrationWarningDays(Action<ErrorCheck> writeCallback, CalibrationWarningDays calibrationWarningDays)
        {
            if (writeCallback is null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            // Formatted like the interval write, under the same key that
            // ReadCalibrationWarningDays reads.
            WrenchBluetoothConnector.Instance.WriteData("12", Convert.ToInt32(calibrationWarningDays).ToString("00"), (val, b) =>
            {
                writeCallback(b);
            });
        }

        /// <summary>
        /// Writes calibration cycle option.
        /// </summary>
        /// <param name="writeCallback">Action method is invoked when Operation is completed.</param>
        /// <param name="calibrationCycleOption">Object of class <c>CalibrationCycleOption</c></param>
        public void WriteCalibrationCycleOption(Action<ErrorCheck> writeCallback, CalibrationCycleOption calibrationCycleOption)
        {
            if (writeCallback is null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            if (calibrationCycleOption is null)
            {
                throw new ArgumentNullException(nameof(calibrationCycleOption));
            }

            // Range errors are reported through the callback rather than thrown, and nothing is
            // sent. LockCount is checked first, so if both values are out of range only its error
            // is reported. The 0 to 5000 limit also keeps each value within the four digits used
            // below.
            if (calibrationCycleOption.LockCount < 0 || calibrationCycleOption.LockCount > 5000)
            {
                writeCallback(new ErrorCheck() { HasError = true, Error = "LockCount Value should be in range from 0 to 5000." });
                return;
            }

            if (calibrationCycleOption.WarningCount < 0 || calibrationCycleOption.WarningCount > 5000)
            {
                writeCallback(new ErrorCheck() { HasError = true, Error = "WarningCount Value should be in range from 0 to 5000." });
                return;
            }

            // Warning count comes first, then lock count, each zero-padded to four digits:
            // WarningCount 100 and LockCount 250 go out as "01000250", the layout
            // ReadCalibrationCycleOption splits apart.
            WrenchBluetoothConnector.Instance.WriteData("17", calibrationCycleOption.WarningCount.ToString("0000") + calibrationCycleOption.LockCount.ToString("0000"), (val, b) =>
            {
                writeCallback(b);
            });
        }

        #endregion
    }
}
