/*
 * Reads torque wrench settings and status over the shared WrenchBluetoothConnector.Instance and
 * turns each text response into a typed value for a callback supplied by the caller. Every reader
 * follows one path: it rejects a null callback at once, sends a two-character read code through
 * ReadData, and then, in the completion lambda, either passes null with the ErrorCheck when
 * HasError is set or parses the response string and passes the result with that same ErrorCheck.
 * The class keeps no state of its own, and the connector instance is the only thing the readers
 * share. Fixed-width responses are cut up by character position. The unit list is built by
 * GetsUnitsWithPrecision from one digit per unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wrench.API.WinUI3.Models;
using Wrench.API.WinUI3.Protocal;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

namespace Wrench.API.WinUI3.Bluetooth
{
    /// <summary>
    /// Has no fields, so all instances behave the same. Each method call issues exactly one
    /// ReadData request, and results come back only through the callback given to that call, never
    /// as a return value. A parsing exception raised inside a completion lambda surfaces wherever
    /// ReadData runs that lambda, and readCallback is then not invoked for that response.
    /// </summary>
    public class WrenchSettingsReadManager
    {
        /// <summary>
        /// Reads offline queued torque count.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return int? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadOfflineQueuedTorqueCount(Action<int?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                // The check runs before any request is built, so a null callback never causes
                // traffic on the link.
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "44" selects the queued count. The lambda receives the raw response text and
            // the ErrorCheck for this one read.
            WrenchBluetoothConnector.Instance.ReadData("44", (val, b) =>
            {
                // On error the response text is not parsed at all, so a missing or partial value
                // cannot throw here. The caller gets null together with the unchanged ErrorCheck.
                if (b.HasError)
                {
                    // The return that follows keeps readCallback to exactly one call per response.
                    // Without it the success branch would also try to convert the text of a failed
                    // read.
                    readCallback.Invoke(null, b);
                    return;
                }
                // Convert.ToInt32 accepts surrounding whitespace and a sign, so " 12" gives 12. A
                // null string gives 0. An empty or non-numeric string throws FormatException, and
                // then the callback is skipped.
                readCallback.Invoke(Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads traffic light state.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return GreenLEDOn? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadGreenLed(Action<GreenLEDOn?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "46". The numeric reply is cast straight to GreenLEDOn, with no lookup table in
            // between.
            WrenchBluetoothConnector.Instance.ReadData("46", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // An enum cast never checks the range, so a reply such as "7" yields (GreenLEDOn)7
                // even if no member has that value. Callers that compare against named members
                // should handle such unnamed values.
                readCallback.Invoke((GreenLEDOn)Convert.ToInt32(val), b);

            });
        }


        /// <summary>
        /// Reads Online Backup State
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadOnlineBackup(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "45" sits between the "44" queued count and the "46" light state. All three
            // parse as plain integers, so a wrong code here would quietly return another setting's
            // number instead of failing.
            WrenchBluetoothConnector.Instance.ReadData("45", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((EnableDisable)Convert.ToInt32(val), b);

            });
        }


        /// <summary>
        /// Reads Battery Type
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the BatteryType value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadBatteryType(Action<BatteryType?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "07". The nullable result lets the error path pass null, while the success path
            // always yields some BatteryType value, even for numbers that match no member.
            WrenchBluetoothConnector.Instance.ReadData("07", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((BatteryType)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads Angle Data
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the Angle Data object and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>

        public void ReadAngleData(Action<AngleData, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "33" returns a fixed-width record: three characters of peak angle, then three
            // of target angle, then one status character.
            WrenchBluetoothConnector.Instance.ReadData("33", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // For example, "045090P" gives PeakAngle 45, TargetAngle 90 and Pass. " 45 90F"
                // gives 45, 90 and Fail, because Trim removes the space padding before conversion.
                AngleData angle = new AngleData();
                // Substring throws ArgumentOutOfRangeException on responses shorter than seven
                // characters. A truncated record therefore ends the lambda before readCallback is
                // reached.
                angle.PeakAngle = Convert.ToInt32(val.Substring(0, 3).Trim());
                angle.TargetAngle = Convert.ToInt32(val.Substring(3, 3).Trim());
                // Only an exact uppercase "P" counts as Pass. A lowercase "p", a space or any
                // other character is reported as Fail rather than as an unknown state.
                angle.AngleResultStatus = val.Substring(6, 1) == "P" ? FasteningStatus.Pass : FasteningStatus.Fail;
                readCallback.Invoke(angle, b);

            });
        }

        /// <summary>
        /// Reads Wrench Range
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the WrenchRange data and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadWrenchRange(Action<WrenchRange, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "34". The response comes in two layouts, and the only thing that tells them
            // apart is the length.
            WrenchBluetoothConnector.Instance.ReadData("34", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }


                WrenchRange wrenchRange = new WrenchRange();


                // Count() is the LINQ count of characters, which equals val.Length here. In the
                // ten-character layout the minimum is in positions 0-4, the maximum in 5-7 and the
                // native unit in 8-9. For example, "10.0025001" gives MinTorque 10, MaxTorque 250
                // and (Units)1.
                if (val.Count() == 10)
                {

                    // InvariantCulture makes the period the decimal separator on every machine.
                    // Under a current culture that uses the period for grouping, "10.00" could be
                    // read as a thousands group instead.
                    wrenchRange.MinTorque = double.Parse(val.Substring(0, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    wrenchRange.MaxTorque = double.Parse(val.Substring(5, 3).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    // int.Parse expects two digits here, and surrounding spaces are trimmed first.
                    // The number is cast to Units without checking that a matching member exists.
                    wrenchRange.NativeUnit = (Units)int.Parse(val.Substring(8, 2).Trim());
                }
                else
                {
                    // In any other layout the minimum is still in positions 0-4 and the native
                    // unit in 8-9, but the maximum moves to 10-14 and positions 5-7 are not read.
                    // For example, "10.00xxx01250.0" gives MinTorque 10, (Units)1 and MaxTorque
                    // 250. A response shorter than 15 characters throws when the maximum is cut
                    // out.
                    wrenchRange.MinTorque = double.Parse(val.Substring(0, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    wrenchRange.NativeUnit = (Units)int.Parse(val.Substring(8, 2).Trim());
                    wrenchRange.MaxTorque = double.Parse(val.Substring(10, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                // This line is reached only when every field parsed. Any FormatException or
                // ArgumentOutOfRangeException above skips it, so the caller then receives neither
                // a result nor an error.
                readCallback.Invoke(wrenchRange, b);

            });
        }

        /// <summary>
        /// Sends the same code "34" and parses both layouts exactly as ReadWrenchRange does, line
        /// for line. Any change to the range format has to be made in both methods, or the two will
        /// return different WrenchRange values for the same reply. Because it is internal, only
        /// code in this assembly can call it.
        /// </summary>
        internal void ReadWrenchRangeWithoutLock(Action<WrenchRange, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("34", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }


                WrenchRange wrenchRange = new WrenchRange();


                if (val.Count() == 10)
                {

                    wrenchRange.MinTorque = double.Parse(val.Substring(0, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    wrenchRange.MaxTorque = double.Parse(val.Substring(5, 3).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    wrenchRange.NativeUnit = (Units)int.Parse(val.Substring(8, 2).Trim());
                }
                else
                {
                    wrenchRange.MinTorque = double.Parse(val.Substring(0, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                    wrenchRange.NativeUnit = (Units)int.Parse(val.Substring(8, 2).Trim());
                    wrenchRange.MaxTorque = double.Parse(val.Substring(10, 5).Trim(),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                readCallback.Invoke(wrenchRange, b);

            });
        }

        /// <summary>
        /// Reads Available Units and Precision
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the List of Unit Precisions value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadAvailabeUnitsAndPrecision(Action<List<UnitPrecision>, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "42" returns one precision digit per unit, and each digit is read by its
            // position.
            WrenchBluetoothConnector.Instance.ReadData("42", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // Splits the response into one-character strings so each digit converts on its
                // own. Positions 0 to 5 feed ftlb, inlb, inoz, nm, kgcm and kgm, position 7 feeds
                // cnm, and position 6 is not passed on.
                var array = val.ToCharArray().Select(o => o.ToString()).ToList();
                // For example, "10414240" gives ftlb 1, inlb 0, inoz 4, nm 1, kgcm 4, kgm 2 and
                // cnm 0. The list then holds FTLB, INLB, NM, KGM and CNM, and inoz and kgcm are
                // dropped. A reply under eight characters throws ArgumentOutOfRangeException, and
                // a non-digit such as "A" throws FormatException.
                List<UnitPrecision> list = GetsUnitsWithPrecision(Convert.ToInt32(array[0]),
                Convert.ToInt32(array[1]), Convert.ToInt32(array[2]), Convert.ToInt32(array[3]),
                Convert.ToInt32(array[4]), Convert.ToInt32(array[5]), Convert.ToInt32(array[7]));
                readCallback.Invoke(list, b);

            });
        }

        /// <summary>
        /// Reads Vibration State
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the Vibrate value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>

        public void ReadVibrationState(Action<Vibrate?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "00", the lowest read code in this class. The reply is cast to Vibrate, so the
            // caller gets the matching member or an unnamed value.
            WrenchBluetoothConnector.Instance.ReadData("00", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((Vibrate)Convert.ToInt32(val), b);

            });
        }


        /// <summary>
        /// Reads language.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the Language value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadLanguage(Action<Language?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "03". A numeric language index is cast to Language, so a number with no
            // matching member still arrives as a Language value rather than as an error.
            WrenchBluetoothConnector.Instance.ReadData("03", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((Language)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads Cycle Count
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the int? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadCycleCount(Action<int?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "04". The count is converted as an int, so a reply above 2147483647 throws
            // OverflowException inside the lambda instead of reaching the caller.
            WrenchBluetoothConnector.Instance.ReadData("04", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke(Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads Sleep Time
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the Sleep Time value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadSleepTime(Action<SleepTime?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "01". The raw number is not treated as a duration here; its meaning comes only
            // from the SleepTime members it is cast to.
            WrenchBluetoothConnector.Instance.ReadData("01", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((SleepTime)Convert.ToInt32(val), b);

            });
        }


        /// <summary>
        /// Reads key beep state.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadKeyBeep(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "05", next to the backlight's "06". Both cast the number to EnableDisable
            // without checking that it is one of the named states.
            WrenchBluetoothConnector.Instance.ReadData("05", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((EnableDisable)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads back light state.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadBackLight(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("06", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((EnableDisable)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads Enable/Disable Prevailing torque mode.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadEnableDisablePrevailingTorqueMode(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "08" is shared by the three mode readers below. Each one requests it
            // separately, so reading all three modes takes three round trips over the link.
            WrenchBluetoothConnector.Instance.ReadData("08", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // Enabled only for an exact single character "7", "9", "B" or "D". Anything else,
                // including lowercase "b", a padded " 7" or a longer string, maps to Disabled, so
                // this method never passes null on success.
                var state = (val == "7" || val == "9" || val == "B" || val == "D") ? EnableDisable.Enabled : EnableDisable.Disabled;
                readCallback.Invoke(state, b);

            });
        }

        /// <summary>
        /// Reads Enable/Disable THEN mode.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadEnableDisableTHENMode(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Same code "08" as the prevailing torque reader, but a different set of characters
            // counts as Enabled.
            WrenchBluetoothConnector.Instance.ReadData("08", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // Enabled for "1", "5", "9" or "D". The sets overlap: "D" enables prevailing
                // torque, THEN and AND together, while "9" enables prevailing torque and THEN but
                // not AND.
                var state = (val == "1" || val == "5" || val == "9" || val == "D") ? EnableDisable.Enabled : EnableDisable.Disabled;
                readCallback.Invoke(state, b);

            });
        }
        /// <summary>
        /// Reads Enable/Disable AND mode.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the EnableDisable? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>

        public void ReadEnableDisableANDMode(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData("08", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // Enabled for "3", "5", "B" or "D". For example, "5" reports THEN and AND as
                // enabled and prevailing torque as disabled, while "7" reports only prevailing
                // torque as enabled.
                var state = (val == "3" || val == "5" || val == "B" || val == "D") ? EnableDisable.Enabled : EnableDisable.Disabled;
                readCallback.Invoke(state, b);

            });
        }

        /// <summary>
        /// Reads Decilmal Mark
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the DecimalMark value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadDecimalMark(Action<DecimalMark?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "09". This only reports the wrench's display setting; ReadWrenchRange parses
            // with InvariantCulture whatever this value is.
            WrenchBluetoothConnector.Instance.ReadData("09", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((DecimalMark)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads beep on target flag.
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the targetBeep value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadTargetBeep(Action<TargetBeep?, ErrorCheck> readCallback)
        {
            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "13". The reply is converted and cast to TargetBeep the same way as the other
            // single-number settings.
            WrenchBluetoothConnector.Instance.ReadData("13", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke((TargetBeep)Convert.ToInt32(val), b);

            });
        }

        /// <summary>
        /// Reads offset correction value
        /// </summary>
        /// <param name="readCallback">Callback method to invoke upon receiving response.The callback will return the int? value and ErrorCheck.The ErrorCheck will tell whether an error has occured during reading or not. Upon success HasError flag will be false.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="readCallback"/> is null.</exception>
        public void ReadWrenchOffset(Action<int?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "15". Convert.ToInt32 keeps a leading minus, so "-12" is passed as -12. A
            // decimal such as "1.5" throws FormatException, and then the callback is skipped.
            WrenchBluetoothConnector.Instance.ReadData("15", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                readCallback.Invoke(Convert.ToInt32(val), b);

            });
        }
        /// <summary>
        /// Returns a fixed table of precision digits for each wrench variant. A row is identified
        /// by category, native unit and maximum torque together, and no two rows share all three.
        /// </summary>
        private List<UnitPrecisionInternal> GetAllPrecisions()
        {
            // Builds a new list on every call, so a caller that edits the result cannot change
            // what later calls see. The initializers set the digits in the header comment's order,
            // not in the order the properties are declared. Standard and MicroCTECH at FTLB 100
            // differ only in KgcmPrecision (4 versus 0) and KgmPrecision (1 versus 4).
            return new List<UnitPrecisionInternal>()
            {
                //Series→Max Value→Native Unit →FTLB  INLB  INOZ NM  KGCM KGM  CN

                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=100,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=1,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=100,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=0,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=135,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=1,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.NM,WrenchMaxTorque=135,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=0,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=20,FtlbPrecision=2,InlbPrecision=1,InozPrecision=4,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=250,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=300,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.FTLB,WrenchMaxTorque=600,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=30,FtlbPrecision=2,InlbPrecision=1,InozPrecision=4,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=169,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=1,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=340,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=400,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=650,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=800,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=100,FtlbPrecision=2,InlbPrecision=0,InozPrecision=0,NmPrecision=1,KgcmPrecision=4,KgmPrecision=0,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.NM,WrenchMaxTorque=200,FtlbPrecision=1,InlbPrecision=0,InozPrecision=0,NmPrecision=1,KgcmPrecision=4,KgmPrecision=2,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=240,FtlbPrecision=2,InlbPrecision=1,InozPrecision=4,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=100,FtlbPrecision=2,InlbPrecision=1,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.NM,WrenchMaxTorque=30,FtlbPrecision=2,InlbPrecision=1,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.NM,WrenchMaxTorque=12,FtlbPrecision=2,InlbPrecision=1,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=300,FtlbPrecision=2,InlbPrecision=1,InozPrecision=4,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.NM,WrenchMaxTorque=33,FtlbPrecision=2,InlbPrecision=1,InozPrecision=4,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.NM,WrenchMaxTorque=10,FtlbPrecision=2,InlbPrecision=1,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Screwdriver,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=80,FtlbPrecision=2,InlbPrecision=2,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Screwdriver,WrenchNativeUnit=Units.NM,WrenchMaxTorque=9,FtlbPrecision=2,InlbPrecision=2,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Screwdriver,WrenchNativeUnit=Units.INOZ,WrenchMaxTorque=100,FtlbPrecision=4,InlbPrecision=2,InozPrecision=1,NmPrecision=4,KgcmPrecision=2,KgmPrecision=4,CnmPrecision=2},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Screwdriver,WrenchNativeUnit=Units.CNM,WrenchMaxTorque=70,FtlbPrecision=4,InlbPrecision=2,InozPrecision=1,NmPrecision=4,KgcmPrecision=2,KgmPrecision=4,CnmPrecision=2},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Screwdriver,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=20,FtlbPrecision=2,InlbPrecision=2,InozPrecision=0,NmPrecision=2,KgcmPrecision=1,KgmPrecision=4,CnmPrecision=0},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.Standard,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=1200,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=4,KgmPrecision=1,CnmPrecision=4},
                new UnitPrecisionInternal(){WrenchType = WrenchCategory.MicroCTECH,WrenchNativeUnit=Units.INLB,WrenchMaxTorque=1200,FtlbPrecision=1,InlbPrecision=0,InozPrecision=4,NmPrecision=1,KgcmPrecision=0,KgmPrecision=4,CnmPrecision=4}
            };

        }

        /// <summary>
        /// Turns seven precision digits into the list of offered units, always in the order FTLB,
        /// INLB, INOZ, NM, KGCM, KGM, CNM. The value 4 is the only one that drops a unit; every
        /// other int, including 5 or a negative number, is cast to Precision unchecked. If all
        /// seven are 4 the list is empty, never null.
        /// </summary>
        private List<UnitPrecision> GetsUnitsWithPrecision(int ftlbPrecision, int inlbPrecision, int inozPrecision, int nmPrecision, int kgcmPrecision, int kgmPrecision, int cnmPrecision)
        {
            var list = new List<UnitPrecision>();
            if (ftlbPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)ftlbPrecision, Unit = Units.FTLB });
            }
            if (inlbPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)inlbPrecision, Unit = Units.INLB });
            }
            if (inozPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)inozPrecision, Unit = Units.INOZ });
            }
            if (nmPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)nmPrecision, Unit = Units.NM });
            }
            if (kgcmPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)kgcmPrecision, Unit = Units.KGCM });
            }
            if (kgmPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)kgmPrecision, Unit = Units.KGM });
            }
            if (cnmPrecision != (int)Precision.NotAvailable)
            {
                list.Add(new UnitPrecision { Precision = (Precision)cnmPrecision, Unit = Units.CNM });
            }
            return list;
        }

        /// <summary>
        /// Row type for GetAllPrecisions: one wrench variant, identified by WrenchType,
        /// WrenchNativeUnit and WrenchMaxTorque, plus one int per unit. The table fills these ints
        /// with 0, 1, 2 and 4, the same kind of digits that GetsUnitsWithPrecision takes.
        /// </summary>
        class UnitPrecisionInternal
        {
            public WrenchCategory WrenchType { get; set; }
            public Units WrenchNativeUnit { get; set; }
            /// <summary>
            /// Stored as an int, so maximum torques are whole numbers; the table uses values from 9
            /// to 1200.
            /// </summary>
            public int WrenchMaxTorque { get; set; }
            public int FtlbPrecision { get; set; }
            public int NmPrecision { get; set; }
            public int InlbPrecision { get; set; }
            /// <summary>
            /// Defaults to 4, and no row in GetAllPrecisions sets it, so every row carries 4 here.
            /// </summary>
            public int DnmPrecision { get; set; } = 4;
            public int KgcmPrecision { get; set; }
            public int KgmPrecision { get; set; }
            public int InozPrecision { get; set; }
            public int CnmPrecision { get; set; }
        }

        internal void ReadWrenchModelIDInternal(Action<int?, ErrorCheck> readCallback) //Handle internally in API.
        {

            //Check Callback
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            // Code "31". Like the other readers, it forwards null and the ErrorCheck unchanged on
            // failure.
            WrenchBluetoothConnector.Instance.ReadData("31", (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback.Invoke(null, b);
                    return;
                }
                // Convert.ToInt16 throws OverflowException for values outside -32768 to 32767,
                // such as "40000", and then the callback is skipped. Values in range widen to int?
                // for the callback.
                readCallback.Invoke(Convert.ToInt16(val), b);
            });
        }
    }
}
