/*
 * Reads, writes and deletes the tool's stored presets by sending one command per field group
 * through WrenchBluetoothConnector. Before writing, it checks a preset against the tool's reported
 * range, unit precision and category. Every operation first runs its argument checks, then awaits
 * MultipleCommandSemaphore.Instance, and releases it on each exit path of its callback chain, so
 * one multi-command sequence is not interleaved with another. Each step is a nested callback: the
 * reply is checked for an error, parsed or acted on, and only then is the next command issued from
 * inside it. Results reach the caller only through the supplied callback, and the async void
 * methods cannot be awaited.
 */
using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;
using Wrench.API.WinUI3.Models;
using System.Text.RegularExpressions;
using System.Globalization;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;
using Wrench.API.WinUI3.Protocal;
using System.Threading.Tasks;
using Wrench.API.WinUI3.Helper;
using Wrench.API.WinUI3.Helper.Locker;

namespace Wrench.API.WinUI3.Bluetooth
{
    /// <summary>
    /// Holds no state besides the name pattern; each call builds its own helper managers and works
    /// only on the preset it is given or reads back.
    /// </summary>
    public class WrenchPresetManager
    {
        /// <summary>
        /// Applied by CheckPresetName: 1 to 12 characters from upper-case letters, digits, space
        /// and the listed punctuation; inside the class ",-." is a range from ',' to '.', so it
        /// admits ',', '-' and '.'.
        /// </summary>
        private String presetNameValidation = "^[A-Z0-9 #_%'()+,-.]{1,12}$";

        /// <summary>
        /// This api is to read all the available preset id from the wrench
        /// eg: if preset 69,70,71,72 are available then the read api will return the list of int 69,70,71,72 (list type is List<int>)
        /// </summary>
        public async void ReadAllAvailablePresetIDs(Action<List<int>, ErrorCheck> readCallback)
        {
            // Collects the indices whose name slot is occupied; the same list goes to the callback
            // on EOL or after the last index.
            List<int> ids = new List<int>();
            if (readCallback == null)
            {
                throw new ArgumentNullException("readCallback");
            }
            // Held for the whole scan so no other command runs between the per-index reads; each
            // terminating path below releases it once.
            await MultipleCommandSemaphore.Instance.WaitAsync();
            // Scans indices 0 to 49, the range CheckPresetID allows; the extra pass with i == 50
            // sends nothing and only reports and releases when no EOL reply ended the scan
            // earlier.
            for (int i = 0; i <= 50; i++)
            {
                if (i == 50)
                {
                    readCallback(ids, new ErrorCheck { HasError = false });
                    MultipleCommandSemaphore.Instance.Release();
                    break;
                }
                // Lets the loop await the callback: true means the scan is over (callback and
                // release already done) and the loop must stop, false means move on to the next
                // index.
                TaskCompletionSource<bool> tcs = new();
                // Sends "18" followed by the two-digit index, e.g. "1807" for index 7;
                // Substring(2) drops the reply's first two characters and keeps the rest as the
                // name or marker.
                WrenchBluetoothConnector.Instance.ReadData("18" + i.ToString("00"), (val, b) =>
                {
                    // A failed read ends the whole scan and reports an empty list, not the ids
                    // found so far.
                    if (b.HasError) {
                        readCallback(new List<int>(), b);
                        MultipleCommandSemaphore.Instance.Release();
                        tcs.SetResult(true);
                        return;
                    }
                    var tempname = val.Substring(2);
                    // The code treats EOL as the end of the list; e.g. with slots 0, 1 and 3
                    // occupied and EOL at index 4, five reads give [0, 1, 3].
                    if (tempname == "EOL")
                    {
                        readCallback(ids, b);
                        MultipleCommandSemaphore.Instance.Release();
                        tcs.SetResult(true);
                        return;
                    }
                    // Empty slots are skipped without recording the index.
                    if (tempname == "EMPTY")
                    {
                        tcs.SetResult(false);
                        return;
                    }
                    ids.Add(i);
                    tcs.SetResult(false);
                    return;
                });
                // Awaiting here keeps the reads serial: the next index is requested only after the
                // previous reply has arrived.
                if (await tcs.Task)
                {
                    break;
                }
            }

        }

        /// <summary>
        /// This api is to read particular preset
        /// eg: we need to get the preset value of preset id 52 then pass that preset id to this method and call back will return the preset obj for the given id (WrenchPreset type) and error check
        /// </summary>
        public async void ReadPreset(Action<WrenchPreset, ErrorCheck> readCallback, int presetIndex)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException("readCallback");
            }
            // The index is checked before the semaphore is taken, so an out-of-range index reports
            // its error without waiting behind other commands.
            ErrorCheck presetIDValidation = CheckPresetID(presetIndex);
            if (presetIDValidation.HasError)
            {
                readCallback(null, presetIDValidation);
                return;
            }

            // From here on, every path through the nested callbacks releases the semaphore before
            // it calls readCallback.
            await MultipleCommandSemaphore.Instance.WaitAsync();
            // Filled in step by step by the chained reads and handed over only when every read its
            // type needs has succeeded; every failure reports null instead.
            var wrenchPreset = new WrenchPreset();
            WrenchBluetoothConnector.Instance.ReadData("18" + presetIndex.ToString("00"), (val, b) =>
            {
                if (b.HasError) {
                    MultipleCommandSemaphore.Instance.Release();
                    readCallback(null, b);
                    return;
                }
                // The later reads send no index and are issued only after this read succeeds,
                // always in the order 19, 28, 14, then 47 or 20.
                var tempname = val.Substring(2);
                if (tempname == "EOL")
                {
                    MultipleCommandSemaphore.Instance.Release();
                    // EOL and EMPTY both become errors with a null preset, so a preset is returned
                    // only for an occupied slot.
                    readCallback(null, new ErrorCheck { HasError = true, Error = "End of preset" });
                    return;
                }
                if (tempname == "EMPTY")
                {
                    MultipleCommandSemaphore.Instance.Release();
                    readCallback(null, new ErrorCheck { HasError = true, Error = "No Preset Availabe on this index" });
                    return;
                }
                wrenchPreset.ID = presetIndex;
                wrenchPreset.Name = tempname;
                // The reply is a fixed-position record: char 0 is the preset type, 1–5 the minimum
                // torque, 6–10 the maximum torque, 11 the unit, 12–13 the batch field, 14 the
                // head-length flag and an optional 15 the direction/lock; WritePreset builds the
                // same layout after its "9919" prefix.
                WrenchBluetoothConnector.Instance.ReadData("19", (torqueLimitDetail, b1) =>
                {
                    if (b1.HasError) {
                        MultipleCommandSemaphore.Instance.Release();
                        readCallback(null, b1);
                        return;
                    }
                    // The single type digit is cast straight to the enum, as is the unit digit
                    // below.
                    wrenchPreset.PresetType = (PresetType)int.Parse(torqueLimitDetail.Substring(0, 1).Trim());
                    // Torque fields are 5-character numbers parsed with the invariant culture
                    // after trimming, e.g. "012.5" becomes 12.5.
                    wrenchPreset.MinTorque = Double.Parse(torqueLimitDetail.Substring(1, 5).Trim(), CultureInfo.InvariantCulture);
                    wrenchPreset.MaxTorque = Double.Parse(torqueLimitDetail.Substring(6, 5).Trim(), CultureInfo.InvariantCulture);
                    wrenchPreset.Unit = (Units)int.Parse(torqueLimitDetail.Substring(11, 1).Trim());
                    // Latin-1 maps each character to one byte of the same value, so the two batch
                    // characters become their raw bytes; after the reversal the second character
                    // comes first.
                    List<byte> bList = Encoding.GetEncoding("iso-8859-1").GetBytes(torqueLimitDetail.Substring(12,2)).Reverse().ToList();
                    // Rebuilds 16 bits with the first character as the high byte, e.g. characters
                    // 0x80 and 0x96 give "1000000010010110".
                    string binStr = Convert.ToString(bList[1], 2).PadLeft(8, '0') + Convert.ToString(bList[0], 2).PadLeft(8, '0');
                    // A set top bit marks the binary batch form that WritePreset uses for batch
                    // sizes above 99 or for batched presets; otherwise the two characters are
                    // decimal digits.
                    if (binStr.First() == '1')
                    {
                        // Bit 13 (third character from the left) marks a batched preset. It is
                        // cleared so that the value left is the count plus 32768, and the bytes
                        // are rebuilt low byte first; e.g. 0xA0,0x14 gives "1010000000010100",
                        // then IsBatched, then "1000000000010100", then bytes [0x14, 0x80].
                        if (binStr.ElementAt(2) == '1')
                        {
                            wrenchPreset.IsBatched = true;
                            binStr = binStr.Remove(2, 1);
                            binStr = binStr.Insert(2, "0");
                            // The range count only bounds the sequence; TakeWhile stops after the
                            // 16-character string yields two 8-bit chunks.
                            bList = Enumerable.Range(0, int.MaxValue / 8)
                                    .Select(i => i * 8)
                                    .TakeWhile(i => i < binStr.Length)
                                    .Select(i => Convert.ToByte(binStr.Substring(i, 8), 2))
                                    .Reverse()
                                    .ToList();
                        }
                        // Two zero high bytes let BitConverter read a 4-byte int from the
                        // low-byte-first list on a little-endian machine; e.g. [0x96, 0x80, 0, 0]
                        // is 32918, and subtracting 32768 gives a batch size of 150.
                        bList.Add(0);
                        bList.Add(0);
                        int tempInt = BitConverter.ToInt32(bList.ToArray(), 0);
                        wrenchPreset.BatchSize = tempInt - 32768;
                    }
                    else
                    {
                        // Plain form: two decimal digits, e.g. "07" is 7, so only 0–99 can be held
                        // here.
                        wrenchPreset.BatchSize = int.Parse(torqueLimitDetail.Substring(12, 2));
                    }
                    // Only "1" enables the custom head length; any other character reads as false.
                    wrenchPreset.UsePresetHeadLength = torqueLimitDetail.Substring(14, 1) == "1";
                    // A reply shorter than 16 characters has no direction/lock digit, and the
                    // preset then falls back to BOTHLockDisabled.
                    if (torqueLimitDetail.Length >= 16)
                    {
                        int temp = int.Parse(torqueLimitDetail.Substring(15,1));
                        wrenchPreset.DirectionAndLock = (PresetDirectionAndLock)temp;
                    } else
                    {
                        wrenchPreset.DirectionAndLock = PresetDirectionAndLock.BOTHLockDisabled;
                    }

                    WrenchBluetoothConnector.Instance.ReadData("28", (targetTorqueDetail, b2) =>
                    {
                        if (b2.HasError) {
                            MultipleCommandSemaphore.Instance.Release();
                            readCallback(null, b2);
                            return;
                        }
                        // The whole reply is the target torque, parsed with the invariant culture
                        // so '.' is the decimal point.
                        wrenchPreset.TargetTorque = Double.Parse(targetTorqueDetail, CultureInfo.InvariantCulture);
                        WrenchBluetoothConnector.Instance.ReadData("14", (headLengthDetail, b3) =>
                        {
                            if (b3.HasError) {
                                MultipleCommandSemaphore.Instance.Release();
                                readCallback(null, b3);
                                return;
                            }
                            // A blank reply reads as head length 0; otherwise a '.' goes in after
                            // the third character, e.g. "012500" becomes "012.500", which is 12.5.
                            if (String.IsNullOrWhiteSpace(headLengthDetail))
                            {
                                wrenchPreset.HeadLength = 0;
                            } else
                            {
                                wrenchPreset.HeadLength = Double.Parse(headLengthDetail.Insert(3, "."), CultureInfo.InvariantCulture);
                            }
                            // Torque presets carry no angle data, so the read finishes here and
                            // passes on the last ErrorCheck, which has no error.
                            if (wrenchPreset.PresetType == PresetType.Torque)
                            {
                                MultipleCommandSemaphore.Instance.Release();
                                readCallback(wrenchPreset, b3);
                                return;
                            }
                            else if (wrenchPreset.PresetType == PresetType.PrevailingTorque)
                            {
                                // Prevailing-torque record: two 5-character torques, then two
                                // 3-digit hex angles; e.g. "002.0004.500A1E0" gives 2, 4.5, 10 and
                                // 480.
                                WrenchBluetoothConnector.Instance.ReadData("47", (PrevailingTorqueDetail, b4) =>
                                {
                                    if (b4.HasError) {
                                        MultipleCommandSemaphore.Instance.Release();
                                        readCallback(null, b4);
                                        return;
                                    }
                                    wrenchPreset.MinPrevailingTorque = Double.Parse(PrevailingTorqueDetail.Substring(0, 5), CultureInfo.InvariantCulture);
                                    wrenchPreset.MaxPrevailingTorque = Double.Parse(PrevailingTorqueDetail.Substring(5, 5), CultureInfo.InvariantCulture);
                                    wrenchPreset.MinAngle = Int32.Parse(PrevailingTorqueDetail.Substring(10, 3), NumberStyles.HexNumber);
                                    wrenchPreset.MaxAngle = Int32.Parse(PrevailingTorqueDetail.Substring(13, 3), NumberStyles.HexNumber);
                                    MultipleCommandSemaphore.Instance.Release();
                                    readCallback(wrenchPreset, b4);
                                    return;
                                });
                            }
                            else
                            {
                                // Any other type reads three 3-digit decimal angles (minimum,
                                // maximum, target), e.g. "030090060" gives 30, 90 and 60.
                                WrenchBluetoothConnector.Instance.ReadData("20", (angleLimitDetail, b4) =>
                                {
                                    if (b4.HasError) {
                                        MultipleCommandSemaphore.Instance.Release();
                                        readCallback(null, b4);
                                        return;
                                    }
                                    wrenchPreset.MinAngle = int.Parse(angleLimitDetail.Substring(0, 3));
                                    wrenchPreset.MaxAngle = int.Parse(angleLimitDetail.Substring(3, 3));
                                    wrenchPreset.TargetAngle = int.Parse(angleLimitDetail.Substring(6, 3));
                                    MultipleCommandSemaphore.Instance.Release();
                                    readCallback(wrenchPreset, b4);
                                    return;
                                });
                            }
                        });
                    });
                });
            });

        }

        /// <summary>
        /// This api is to write the preset to the wrench.
        /// eg: create the new wrechpreset object with all details and pass that object to the write Preset method, call back will return error  if there is any, callbeck will return null as no error
        /// </summary>
        public async void WritePreset(Action<ErrorCheck> writeCallback, WrenchPreset preset)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException("writeCallback");
            }
            // Taken before the capability reads and held through validation and all writes; each
            // failure path and each final write releases it once before writeCallback runs.
            await MultipleCommandSemaphore.Instance.WaitAsync();
            WrenchSettingsReadManager wrenchSettingsReadManager = new();
            WrenchIdentificationManager erenchIdentificationManager = new();

            // Capabilities are read fresh on every write: the supported units with their
            // precision, then the tool category, then its range. Any failure stops the write and
            // is passed on unchanged.
            wrenchSettingsReadManager.ReadAvailabeUnitsAndPrecision((precision, hasError) =>
            {
                if (hasError.HasError)
                {
                    MultipleCommandSemaphore.Instance.Release();
                    writeCallback(hasError);
                    return;
                }
                erenchIdentificationManager.ReadWrenchCategory((wrenchCategory , hasError) =>
                {
                    if (hasError.HasError)
                    {
                        MultipleCommandSemaphore.Instance.Release();
                        writeCallback(hasError);
                        return;
                    }
                    wrenchSettingsReadManager.ReadWrenchRangeWithoutLock((wrenchRange, hasError) =>
                    {
                        if (hasError.HasError)
                        {
                            MultipleCommandSemaphore.Instance.Release();
                            writeCallback(hasError);
                            return;
                        }
                        // Validation needs all three results: precision and range for the torque
                        // limits, and category for the head-length rule.
                        var errors = ValidatePreset(preset, wrenchRange, precision, wrenchCategory);
                        if (errors.Any())
                        {
                            MultipleCommandSemaphore.Instance.Release();
                            // All failed checks are reported together, one message per line;
                            // nothing is sent to the tool in that case.
                            writeCallback(new ErrorCheck { HasError = true, Error = string.Join(Environment.NewLine, errors.Select(o => o.Error)) });
                            return;
                        }
                        // Name payload: the two-digit ID, then the name as validated, upper-cased
                        // and trimmed, e.g. ID 5 and "m8 bolt " give "05M8 BOLT".
                        String PresetName = preset.ID.ToString("00") + preset.Name.ToUpper().Trim();
                        // Left-padded with '0' to the 5-character field that ReadPreset parses,
                        // e.g. a formatted "12.5" becomes "012.5".
                        String minTorqueValue = (preset.MinTorque).ToStringWithDotSeperator().PadLeft(5, '0');
                        String maxTorqueValue = (preset.MaxTorque).ToStringWithDotSeperator().PadLeft(5, '0');
                        String batchSize = preset.BatchSize.ToString("00");
                        String SetTorqueLimit = "";
                        // Plain form: an unbatched preset with a batch size up to 99 sends the
                        // count as two ASCII digits, e.g. 7 becomes "07", in the same record
                        // positions that ReadPreset reads.
                        if (preset.BatchSize <= 99 && !preset.IsBatched)
                        {
                            SetTorqueLimit = "9919" + ((int)preset.PresetType) + minTorqueValue + maxTorqueValue + ((int)preset.Unit)
                               + batchSize + (preset.UsePresetHeadLength ? "1" : "0") + ((int)preset.DirectionAndLock);
                             
                        } else
                        {
                            // Binary form: the count is offset by 32768 (the top bit of 16), or by
                            // 40960 (top bit plus bit 13) for batched presets, which are the bits
                            // ReadPreset tests; e.g. 150 unbatched gives 32918, which is
                            // "1000000010010110" and the bytes 0x80, 0x96.
                            int BatchCountInBinary = preset.BatchSize;
                            if (preset.IsBatched)
                            {
                                BatchCountInBinary = BatchCountInBinary + 40960;
                            } else
                            {
                                BatchCountInBinary = BatchCountInBinary + 32768;
                            }
                            // CheckBatchSize limits counts to 0–500, so the offset value always
                            // has exactly 16 binary digits and splits into two full bytes, high
                            // byte first.
                            string binStr = Convert.ToString(BatchCountInBinary, 2);
                            byte[] bytes = Enumerable.Range(0, int.MaxValue / 8)
                                                .Select(i => i * 8)
                                                .TakeWhile(i => i < binStr.Length)
                                                .Select(i => Convert.ToByte(binStr.Substring(i, 8), 2))
                                                .ToArray();
                            // Latin-1 turns each byte into one character with the same code, so
                            // the two bytes fill the 2-character batch field and come back
                            // unchanged when the record is encoded as Latin-1 below.
                            string batochName = Encoding.GetEncoding("iso-8859-1").GetString(bytes);
                            SetTorqueLimit = "9919" + ((int)preset.PresetType) + minTorqueValue + maxTorqueValue + ((int)preset.Unit)
                                + batochName + (preset.UsePresetHeadLength ? "1" : "0") + ((int)preset.DirectionAndLock);
                        }
                        // The name is written first; the record and the remaining fields follow
                        // only after it succeeds.
                        WrenchBluetoothConnector.Instance.WriteData("18", PresetName, (val, b) =>
                        {
                            if (b.HasError)
                            {
                                MultipleCommandSemaphore.Instance.Release();
                                writeCallback(b);
                                return;
                            }
                            byte[] bytes = null;
                            // The plain record holds only ASCII characters; the binary one needs
                            // Latin-1 because its batch characters can be above 127, which ASCII
                            // encoding would not keep.
                            if (preset.BatchSize <= 99 && !preset.IsBatched)
                            {
                                bytes = Encoding.ASCII.GetBytes(SetTorqueLimit);
                            } else
                            {
                                bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(SetTorqueLimit);
                            }
                            WrenchBluetoothConnector.Instance.WriteData("19", bytes, (val1, b1) =>
                            {
                                if (b1.HasError)
                                {
                                    MultipleCommandSemaphore.Instance.Release();
                                    writeCallback(b1);
                                    return;
                                }
                                // Angle presets skip the target-torque write; every other type
                                // writes it next.
                                if (preset.PresetType != PresetType.Angle) { 
                                    WrenchBluetoothConnector.Instance.WriteData("28", preset.TargetTorque.ToStringWithDotSeperator(), (targetTorqueDetail, b2) =>
                                    {
                                        if (b2.HasError)
                                        {
                                            MultipleCommandSemaphore.Instance.Release();
                                            writeCallback(b2);
                                            return;
                                        }
                                        // After the target torque, a Torque preset needs only the
                                        // optional head length; other types go on with their angle
                                        // data.
                                        if (preset.PresetType != PresetType.Torque || preset.UsePresetHeadLength)
                                        {
                                            if (preset.PresetType != PresetType.Torque)
                                            {
                                                if (preset.PresetType != PresetType.PrevailingTorque)
                                                {
                                                    // Decimal angle record, e.g. 30, 90 and 60 give
                                                    // "030090060"; three digits each is why
                                                    // CheckMinAngle and CheckMaxAngle cap these types at
                                                    // 999.
                                                    var tempString = preset.MinAngle.ToString("000") + preset.MaxAngle.ToString("000") + preset.TargetAngle.ToString("000");
                                                    WrenchBluetoothConnector.Instance.WriteData("20", tempString, (angle, b3) =>
                                                    {
                                                        if (b3.HasError)
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b3);
                                                            return;
                                                        }
                                                        if (preset.UsePresetHeadLength)
                                                        {
                                                            // Head length is sent in thousandths, e.g. 12.5
                                                            // becomes 12500. The ErrorCheck of this last write
                                                            // goes to the caller as it is, whether or not it
                                                            // reports an error.
                                                            WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                                            {
                                                                MultipleCommandSemaphore.Instance.Release();
                                                                writeCallback(b4);
                                                                return;
                                                            });
                                                        }
                                                        else
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b3);
                                                            return;
                                                        }

                                                    });
                                                }
                                                else
                                                {
                                                    // Prevailing-torque angles are written as upper-case
                                                    // hex padded to 3 digits, e.g. 480 becomes "1E0".
                                                    // This lets values up to 4095 ("FFF") fit, the cap
                                                    // the angle checks apply to this type.
                                                    var minAngle = preset.MinAngle.ToString("X").PadLeft(3, '0');
                                                    var maxAngle = preset.MaxAngle.ToString("X").PadLeft(3, '0');
                                                    // Same layout that ReadPreset parses: minimum and
                                                    // maximum prevailing torque, each padded to 5
                                                    // characters, followed by the two hex angles.
                                                    var tempString = preset.MinPrevailingTorque.ToStringWithDotSeperator().PadLeft(5, '0')
                                                        + preset.MaxPrevailingTorque.ToStringWithDotSeperator().PadLeft(5, '0')
                                                        + minAngle + maxAngle;
                                                    WrenchBluetoothConnector.Instance.WriteData("47", tempString, (val, b3) =>
                                                    {
                                                        if (b3.HasError)
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b3);
                                                            return;
                                                        }
                                                        if (preset.UsePresetHeadLength)
                                                        {
                                                            WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                                            {
                                                                MultipleCommandSemaphore.Instance.Release();
                                                                writeCallback(b4);
                                                                return;
                                                            });
                                                        }
                                                        else
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b3);
                                                            return;
                                                        }
                                                    });
                                                }
                                            }
                                            else
                                            {
                                                // Torque preset with a custom head length: only the
                                                // head-length write is left.
                                                WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                                {
                                                    MultipleCommandSemaphore.Instance.Release();
                                                    writeCallback(b4);
                                                    return;
                                                });
                                            }

                                        }
                                        else
                                        {
                                            // Torque preset without a custom head length: the
                                            // write is done after the target torque, and its
                                            // ErrorCheck is reported.
                                            MultipleCommandSemaphore.Instance.Release();
                                            writeCallback(b2);
                                            return;
                                        }

                                    });

                                } else
                                {
                                    // Angle presets reach this branch, so no target torque is
                                    // written and the angle record follows the main record
                                    // directly.
                                    if(preset.PresetType != PresetType.Torque || preset.UsePresetHeadLength)
                                    {
                                        if (preset.PresetType != PresetType.Torque)
                                       {
                                            if (preset.PresetType != PresetType.PrevailingTorque)
                                            {
                                                // Same decimal record as above, e.g. 0, 180 and 90
                                                // give "000180090", followed by the optional head
                                                // length.
                                                var tempString = preset.MinAngle.ToString("000") + preset.MaxAngle.ToString("000") + preset.TargetAngle.ToString("000");
                                                WrenchBluetoothConnector.Instance.WriteData("20", tempString, (angle, b3) =>
                                                {
                                                    if (b3.HasError)
                                                    {
                                                        MultipleCommandSemaphore.Instance.Release();
                                                        writeCallback(b3);
                                                        return;
                                                    }
                                                    if (preset.UsePresetHeadLength)
                                                    {
                                                        WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b4);
                                                            return;
                                                        });
                                                    }
                                                    else
                                                    {
                                                        MultipleCommandSemaphore.Instance.Release();
                                                        writeCallback(b3);
                                                        return;
                                                    }

                                                });
                                            }
                                            else
                                            {
                                                var minAngle = preset.MinAngle.ToString("X").PadLeft(3, '0');
                                                var maxAngle = preset.MaxAngle.ToString("X").PadLeft(3, '0');
                                                var tempString = preset.MinPrevailingTorque.ToStringWithDotSeperator().PadLeft(5, '0')
                                                    + preset.MaxPrevailingTorque.ToStringWithDotSeperator().PadLeft(5, '0')
                                                    + minAngle + maxAngle;
                                                WrenchBluetoothConnector.Instance.WriteData("47", tempString, (val, b3) =>
                                                {
                                                    if (b3.HasError)
                                                    {
                                                        MultipleCommandSemaphore.Instance.Release();
                                                        writeCallback(b3);
                                                        return;
                                                    }
                                                    if (preset.UsePresetHeadLength)
                                                    {
                                                        WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                                        {
                                                            MultipleCommandSemaphore.Instance.Release();
                                                            writeCallback(b4);
                                                            return;
                                                        });
                                                    }
                                                    else
                                                    {
                                                        MultipleCommandSemaphore.Instance.Release();
                                                        writeCallback(b3);
                                                        return;
                                                    }
                                                });
                                            }
                                        }
                                        else
                                        {
                                            WrenchBluetoothConnector.Instance.WriteData("14", (preset.HeadLength * 1000).ToStringWithDotSeperator(), (headLenght, b4) =>
                                            {
                                                MultipleCommandSemaphore.Instance.Release();
                                                writeCallback(b4);
                                                return;
                                            });
                                        }

                                    } else
                                    {
                                        MultipleCommandSemaphore.Instance.Release();
                                        writeCallback(b1);
                                        return;
                                    }
                                }
                               
                            });
                        });
                    });

                });

            });
        }

        /// <summary>
        /// This api is to delete the preset from the preset id
        /// eg: if we need to delete preset available on preset id 52 then we need to pass only 52 to the delete method.
        /// </summary>
        public async void DeletePreset(Action<ErrorCheck> writeCallback, int presetIndex)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException("writeCallback");
            }
            // Checked before the semaphore, so an invalid index is reported without waiting.
            ErrorCheck presetIDValidation = CheckPresetID(presetIndex);
            if (presetIDValidation.HasError)
            {
                writeCallback(presetIDValidation);
                return;
            }
            await MultipleCommandSemaphore.Instance.WaitAsync();
            // Sends "21" with the two-digit index, e.g. 7 becomes "07"; the reply's ErrorCheck is
            // passed on after the release.
            WrenchBluetoothConnector.Instance.WriteData("21", presetIndex.ToString("00"), (val, b) =>
            {
                MultipleCommandSemaphore.Instance.Release();
                writeCallback(b);
            });
        }

        /// <summary>
        /// This api is to delete all the preset available on the wrench
        /// </summary>
        public async void DeleteAllPresets(Action<ErrorCheck> writeCallback)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException("writeCallback");
            }
            await MultipleCommandSemaphore.Instance.WaitAsync();
            // "99" lies outside the 0–49 range that single deletes can send, so it cannot be taken
            // for one preset's index.
            WrenchBluetoothConnector.Instance.WriteData("21", "99", (val, b) =>
            {
                MultipleCommandSemaphore.Instance.Release();
                writeCallback(b);
            });
        }

        /// <summary>
        /// Runs every check that applies to the preset's type and returns only the failed ones, so
        /// an empty list lets WritePreset go ahead. A null preset or range throws, and the ID and
        /// name are always checked.
        /// </summary>
        private List<ErrorCheck> ValidatePreset(WrenchPreset wrenchPreset, WrenchRange wrenchRange, List<UnitPrecision> precision, WrenchCategory? wrenchCategory)
        {

            if (wrenchPreset == null)
            {
                throw new ArgumentNullException("wrenchPreset");
            }
            if (wrenchRange == null)
            {
                throw new ArgumentNullException("wrenchRange");
            }
            List<ErrorCheck> errors = new List<ErrorCheck>();
            errors.Add(CheckPresetID(wrenchPreset.ID));
            errors.Add(CheckPresetName(wrenchPreset.Name));
            // The preset's unit must be in the tool's precision list; if it is not, only the ID,
            // name and unsupported-unit errors can come back, because the torque checks need that
            // unit's precision.
            var unitprecision = precision.Where(o => o.Unit == wrenchPreset.Unit).FirstOrDefault();
            if (unitprecision != null)
            {
                errors.Add(CheckPrecision(wrenchPreset, unitprecision));
                // Angle checks apply to every type except Torque; the target angle is skipped for
                // prevailing-torque presets, whose record has no target angle.
                if(wrenchPreset.PresetType != PresetType.Torque)
                {
                    errors.Add(CheckMinAngle(wrenchPreset.MinAngle, wrenchPreset.PresetType));
                    errors.Add(CheckMaxAngle(wrenchPreset.MaxAngle, wrenchPreset.MinAngle, wrenchPreset.PresetType));
                    if(wrenchPreset.PresetType != PresetType.PrevailingTorque)
                    {
                        errors.Add(CheckTargetAngle(wrenchPreset.MaxAngle, wrenchPreset.MinAngle, wrenchPreset.TargetAngle, wrenchPreset.PresetType));
                    }
                }
                // Torque limits apply to every type except Angle.
                if(wrenchPreset.PresetType != PresetType.Angle)
                {
                    errors.Add(CheckMaxTorque(wrenchPreset.MaxTorque, wrenchPreset.MinTorque, wrenchPreset.Unit, wrenchRange, unitprecision));
                    errors.Add(CheckMinTorque(wrenchPreset.MaxTorque, wrenchPreset.MinTorque, wrenchPreset.Unit, wrenchRange, unitprecision));
                    errors.Add(CheckTargetTorque(wrenchPreset.MaxTorque, wrenchPreset.MinTorque, wrenchPreset.TargetTorque, wrenchPreset.PresetType));
                }
                if(wrenchPreset.PresetType == PresetType.PrevailingTorque)
                {
                    errors.Add(CheckPrevailingTorque(wrenchPreset.MinPrevailingTorque, wrenchPreset.MaxPrevailingTorque, wrenchPreset, wrenchRange, unitprecision));
                }
                // Batch, head-length and direction checks apply to every type whose unit is
                // supported.
                errors.Add(CheckBatchSize(wrenchPreset.BatchSize));
                errors.Add(CheckCustomHeadLength(wrenchPreset.HeadLength, wrenchCategory, wrenchPreset));
                errors.Add(CheckDirection(wrenchPreset.DirectionAndLock, wrenchPreset.BatchSize));
            } else
            {
                errors.Add(new ErrorCheck { HasError = true, Error = "Connected wrench does not support the " + wrenchPreset.Unit.ToString() + " unit."});
            }
            // Passing checks return HasError false and are filtered out here.
            return errors.Where(o => o.HasError).ToList();
        }

        /// <summary>
        /// Rules in order, reporting only the first failure: the minimum must be at least the
        /// tool's minimum range, the maximum must be above the minimum, and the maximum must be
        /// strictly below the preset's MinTorque; e.g. with range minimum 2 and MinTorque 10, 2–8
        /// passes and 2–10 fails.
        /// </summary>
        private ErrorCheck CheckPrevailingTorque(double prevailingMinTorque, double prevailingMaxTorque, WrenchPreset wrenchPreset, WrenchRange wrenchRange, UnitPrecision precision)
        {
            // Length is counted on each double's current-culture string to fit the 5-character
            // field; e.g. 12.345 gives "12.345", six characters, and is rejected.
            if(prevailingMinTorque.ToString().Count() > 5 || prevailingMaxTorque.ToString().Count() > 5)
            {
                return new ErrorCheck { HasError = true, Error = "Prevailing torque value should contain max 5 characters only." };
            }
            var precisionVal = 0.0;
            // When the units differ, the tool's native minimum is converted into the preset's unit
            // and rounded to that unit's precision before the comparison.
            if (wrenchPreset.Unit != wrenchRange.NativeUnit)
            {
                precisionVal = Math.Round(Utility.TorqueConversion(Enum.GetName(typeof(Units), wrenchRange.NativeUnit), Enum.GetName(typeof(Units), wrenchPreset.Unit), wrenchRange.MinTorque), Convert.ToInt32(precision.Precision));
            }
            else
            {
                precisionVal = wrenchRange.MinTorque;
            }
            if (prevailingMinTorque < precisionVal)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum prevailing torque should be greater than or equal to minimum wrench range(" + precisionVal.ToString() + " " + Enum.GetName(typeof(Units), wrenchPreset.Unit)  + " )" };
            }
            if(prevailingMaxTorque <= prevailingMinTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum prevailing torque should be greater than minimum prevailing torque" };
            }
            if (prevailingMaxTorque >= wrenchPreset.MinTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum prevailing torque should be less than minimum preset torque" };
            }

            return new ErrorCheck { HasError = false };
        }
        /// <summary>
        /// A lock-enabled direction needs a batch; with a batch size of 0, only the lock-disabled
        /// values pass.
        /// </summary>
        private ErrorCheck CheckDirection(PresetDirectionAndLock direction, int batchSize)
        {
            if(batchSize == 0)
            {
                if(direction == PresetDirectionAndLock.CWLockEnabled || direction == PresetDirectionAndLock.CCWLockEnabled || direction == PresetDirectionAndLock.BOTHLockEnabled)
                {
                    return new ErrorCheck { HasError = true, Error = "Lock cannot be enabled if batch count is 0" };
                }
            }
            return new ErrorCheck { HasError = false };
        }
        /// <summary>
        /// Null becomes an empty name, which the pattern rejects because it needs at least one
        /// character. The name is upper-cased and trimmed before matching, so "m8 bolt" is checked
        /// as "M8 BOLT".
        /// </summary>
        private ErrorCheck CheckPresetName(String name)
        {
            if(name == null)
            {
                name = "";
            }
            Match m = Regex.Match(name.ToUpper().Trim(), presetNameValidation);
            if (!m.Success)
            {
                return new ErrorCheck { HasError = true, Error = "Preset name accept A-Z and 0-9 only and limit 12 characters." };
            }
            return new ErrorCheck { HasError = false };
        }
        /// <summary>
        /// Limits follow the written format: 999 for 3-digit decimal angles and 4095 for the
        /// 3-digit hex angles of prevailing-torque presets; negatives are always rejected.
        /// </summary>
        private ErrorCheck CheckMinAngle(int minAngle, PresetType presetType)
        {
            if (minAngle < 0)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum angle should not be negative" };
            }
            if (minAngle > 999 && presetType != PresetType.PrevailingTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum angle must be less than or equal to 999." };
            }
            if (minAngle > 4095 && presetType == PresetType.PrevailingTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum angle must be less than or equal to 4095." };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// The ordering test runs first, so a maximum that is not above the minimum is reported
        /// even when it is also out of range.
        /// </summary>
        private ErrorCheck CheckMaxAngle(int maxAngle, int minAngle, PresetType presetType)
        {
            if (maxAngle <= minAngle)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum angle should  be greater than Minimum angle." };
            }
            if (maxAngle > 999 && presetType != PresetType.PrevailingTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum angle must be less than or equal to 999." };
            }
            if (maxAngle > 4095 && presetType == PresetType.PrevailingTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum angle must be less than or equal to 4095." };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// TorqueAndAngle lets the target equal the maximum, while every other type needs it
        /// strictly below; e.g. with min 10, max 90 and target 90, TorqueAndAngle passes and Angle
        /// fails.
        /// </summary>
        private ErrorCheck CheckTargetAngle(int maxAngle, int minAngle, int targetAngle, PresetType presetType)
        {
            if (presetType == PresetType.TorqueAndAngle)
            {
                if (targetAngle < minAngle || targetAngle > maxAngle)
                {
                    return new ErrorCheck { HasError = true, Error = "Target angle should be greater than or equal to minimum angle and smaller than or equal to max angle." };
                }
            }

            if (presetType != PresetType.TorqueAndAngle)
            {
                if (targetAngle < minAngle || targetAngle >= maxAngle)
                {
                    return new ErrorCheck { HasError = true, Error = "Target angle should be greater than or equal to minimum angle and smaller than max angle." };
                }
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// Builds 10^precision as "1" followed by precision zeros, then rounds down at that many
        /// decimals; e.g. precision 2 gives 100, and 1.239 becomes 1.23.
        /// </summary>
        private double RoundOffFloor(double orignalValue, Precision precision)
        {
            int precisionValue = Convert.ToInt32(precision);
            double precisionMultiply = Convert.ToInt32(("1").PadRight(precisionValue + 1, '0'));
            return Math.Floor(orignalValue * precisionMultiply) / precisionMultiply;
        }

        private ErrorCheck CheckMaxTorque(double maxTorque, double minTorque, Units unit, WrenchRange wrenchRange, UnitPrecision precision)
        {
            var precisionVal = 0.0;
            if (unit != wrenchRange.NativeUnit)
            {
                precisionVal = Utility.TorqueConversion(Enum.GetName(typeof(Units), wrenchRange.NativeUnit), Enum.GetName(typeof(Units), unit), wrenchRange.MaxTorque);
            }
            else
            {
                precisionVal = wrenchRange.MaxTorque;
            }
            // The allowed maximum is the tool's maximum, converted into the preset's unit when
            // needed, plus 10%, rounded to the unit's precision; e.g. a native maximum of 100 in
            // the same unit allows up to 110.
            var maxRange = precisionVal + (precisionVal * 0.1);
            maxRange = Math.Round(maxRange, Convert.ToInt32(precision.Precision));
            if (maxTorque > maxRange)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum torque must be less than or equal to maximum torque limit of connected wrench.(" + maxRange.ToString() + " " + Enum.GetName(typeof(Units), unit) + ")" };
            }
            // Also requires the maximum to exceed the minimum; CheckMinTorque tests the same order
            // with its own message.
            if (maxTorque <= minTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Maximum torque should be greater than minimum torque." };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// The minimum must reach the tool's minimum range, converted and rounded into the preset's
        /// unit when the units differ, with no margin added, and it must stay below the maximum.
        /// </summary>
        private ErrorCheck CheckMinTorque(double maxTorque, double minTorque, Units unit, WrenchRange wrenchRange, UnitPrecision precision)
        {
            var precisionVal = 0.0;

            if (unit != wrenchRange.NativeUnit)
            {
                precisionVal = Math.Round(Utility.TorqueConversion(Enum.GetName(typeof(Units), wrenchRange.NativeUnit), Enum.GetName(typeof(Units), unit), wrenchRange.MinTorque), Convert.ToInt32(precision.Precision));
            }
            else
            {
                precisionVal = wrenchRange.MinTorque;
            }

            if (minTorque < precisionVal)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum torque must be greater than or equal to minimum torque range of connected wrench.(" + precisionVal.ToString() + " " + Enum.GetName(typeof(Units), unit)  + " )" };
            }
            if (maxTorque <= minTorque)
            {
                return new ErrorCheck { HasError = true, Error = "Minimum torque should be less than Maximum torque." };
            }
            return new ErrorCheck { HasError = false };
        }

        private ErrorCheck CheckTargetTorque(double maxTorque, double minTorque, double targetTorque, PresetType presetType)
        {
            // All three current-culture strings must fit the 5-character field before the range
            // rules are applied.
            if (maxTorque.ToString().Count() > 5 || minTorque.ToString().Count() > 5 || targetTorque.ToString().Count() > 5)
            {
                return new ErrorCheck { HasError = true, Error = "Torque value should contain max 5 characters only." };
            }
            // The target must be at least the minimum and below the maximum, except for
            // PrevailingTorque, where it may equal the maximum; e.g. with min 10, max 20 and
            // target 20, only a prevailing-torque preset passes.
            if (targetTorque < minTorque || (targetTorque >= maxTorque && presetType != PresetType.PrevailingTorque))
            {
                return new ErrorCheck { HasError = true, Error = "Target torque should be greater than or equal to minimum torque and smaller than maximum torque." };
            }
            if (targetTorque < minTorque || (targetTorque > maxTorque && presetType == PresetType.PrevailingTorque))
            {
                return new ErrorCheck { HasError = true, Error = "Target torque should be greater than or equal to minimum torque and smaller than or equal to maximum torque." };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// Range 0–500; sizes above 99 are sent in the 16-bit binary form, which this limit keeps
        /// within two bytes.
        /// </summary>
        private ErrorCheck CheckBatchSize(int batchSize)
        {
            int max_BatchCount = 500;
            string message = "Batch size should be number only and in between 0-500";
            if (batchSize < 0 || batchSize > max_BatchCount)
            {
                return new ErrorCheck { HasError = true, Error = message };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// An unknown category fails even when no custom length is used. Screwdrivers reject custom
        /// lengths outright; otherwise the length must be at most 6 characters as text and within
        /// -15 to 15, both tested only when UsePresetHeadLength is set.
        /// </summary>
        private ErrorCheck CheckCustomHeadLength(double headLength, WrenchCategory? wrenchCategory, WrenchPreset wrenchPreset)
        {
            if (!wrenchCategory.HasValue)
            {
                return new ErrorCheck { HasError = true, Error = "Unable to identify the tool category." };

            }
            else if (wrenchCategory == WrenchCategory.Screwdriver && wrenchPreset.UsePresetHeadLength)
            {
                return new ErrorCheck { HasError = true, Error = "The Screwdriver does not allow for custom lengths; please set UsePresetHeadLength to False." };
            }
            if (headLength.ToString().Count() > 6 && wrenchPreset.UsePresetHeadLength)
            {
                return new ErrorCheck { HasError = true, Error = "Custom head length value should contain max 6 characters only." };
            }
            if (headLength < -15 || headLength > 15)
            {
                if (wrenchPreset.UsePresetHeadLength)
                {
                    return new ErrorCheck { HasError = true, Error = "Custom head length should be between -15 to 15" };
                }
            }

            return new ErrorCheck { HasError = false };
        }
        /// <summary>
        /// Range 0–49 fits the two-digit index sent with commands and matches the range
        /// ReadAllAvailablePresetIDs scans.
        /// </summary>
        private ErrorCheck CheckPresetID(int presetID)
        {
            if (presetID < 0 || presetID > 49)
            {
                return new ErrorCheck { HasError = true, Error = "Preset ID should be between 0 to 49" };
            }
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// Counts the decimals of each torque value with GetPrecision, plus the prevailing torques
        /// for that type, and compares them with the unit's allowed decimals; e.g. precision 1
        /// rejects 12.25. Angle presets send no torque limits and always pass.
        /// </summary>
        private ErrorCheck CheckPrecision(WrenchPreset wrenchPreset, UnitPrecision supportedUnit)
        {
            if(wrenchPreset.PresetType != PresetType.Angle)
            {
                int precision = Convert.ToInt32(supportedUnit.Precision);
                if (GetPrecision(wrenchPreset.MinTorque) > precision || GetPrecision(wrenchPreset.MaxTorque) > precision
                || GetPrecision(wrenchPreset.TargetTorque) > precision)
                {
                    return new ErrorCheck { HasError = true, Error = supportedUnit.Unit.ToString() + " unit supports a decimal precision of up to " + precision.ToString() + " for torque values." };
                }
                if (wrenchPreset.PresetType == PresetType.PrevailingTorque)
                {
                    if (GetPrecision(wrenchPreset.MinPrevailingTorque) > precision || GetPrecision(wrenchPreset.MaxPrevailingTorque) > precision)
                    {
                        return new ErrorCheck { HasError = true, Error = supportedUnit.Unit.ToString() + " unit supports a decimal precision of up to " + precision.ToString() + " for torque values." };
                    }
                }
            }
            

            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// Counts the characters after the first '.' of the invariant-culture string: 12.345 gives
        /// 3 and 12 gives 0.
        /// </summary>
        private int GetPrecision(double value)
        {
            string temp = value.ToString(CultureInfo.InvariantCulture);
            if (!temp.Contains("."))
            {
                return 0;
            }
            return temp.Length - temp.IndexOf(".") - 1;
        }
    }
}
