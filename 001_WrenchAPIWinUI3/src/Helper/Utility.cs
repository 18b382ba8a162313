/*
 * Decodes tightening results from two packet formats into a TorqueFasteningDetail: a packed binary
 * stored record with a timestamp, and a fixed-width ASCII live record. It also converts torque
 * values between unit codes by passing through newton-metres, round-trips command IDs through
 * Base64, and lists an enum's names with their integer values. All methods are static and
 * stateless; bad input surfaces as exceptions from the length checks or from Convert and DateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Wrench.API.WinUI3.Models;
using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Helper
{
    internal static class Utility
    {

        /// <summary>
        /// Expects at least 20 bytes; extra bytes are ignored. Layout: bytes 0-3 packed timestamp
        /// and last-record flag, 4-7 peak torque float, 8-11 target torque float, 12-13 peak angle,
        /// 14-15 target angle, 16 status, preset and unit bits, 17-19 preset ID, batch and cycle
        /// counts; multi-byte fields are little-endian.
        /// </summary>
        internal static TorqueFasteningDetail ParseOfflineTorque(byte[] val)
        {
            string[] Result = new string[] { "Pass", "Fail" };
            if (val.Count() < 20)
            {
                throw new System.Exception("Invalid data length " + Environment.NewLine + " " + string.Join(" ", val));
            }
            TorqueFasteningDetail torqueFasteningDetail = new TorqueFasteningDetail();

            // Reverses the four bytes to big-endian hex, parses it as an int and prints it as a
            // 32-character bit string. A word with the top bit set parses as a negative int, but
            // its base-2 string is still the same 32 bits, so the first character is the top bit.
            string flagAndDateBits = System.Convert.ToString(
                  System.Convert.ToInt32(
                 System.BitConverter.ToString(
                     val.Take(4).ToList()
                         .Reverse<byte>()
                         .ToArray()
                     )
                     .Replace("-", "")
                    , 16), 2).PadLeft(32, '0');

            // A first bit of 0 marks the final stored record.
            if (flagAndDateBits.First() == '0')
            {
                torqueFasteningDetail.IsLastRecord = true;
            }
            else
            {
                torqueFasteningDetail.IsLastRecord = false;
            }

            // Fields after the flag: 5-bit year offset from 2021, 4-bit month, 5-bit day, 5-bit
            // hour, 6-bit minute, 6-bit second. Example: bytes AD A7 9E 8D reverse to 0x8D9EA7AD;
            // top bit 1 means more records follow, then fields 3, 6, 15, 10, 30, 45 give year
            // 2021+3, month 6, day 15, 10:30:45.
            int year = System.Convert.ToInt32(new string(flagAndDateBits.Skip(1).Take(5).ToArray()), 2) + 2021;
            int month = System.Convert.ToInt32(new string(flagAndDateBits.Skip(6).Take(4).ToArray()), 2);
            int date = System.Convert.ToInt32(new string(flagAndDateBits.Skip(10).Take(5).ToArray()), 2);
            int hour = System.Convert.ToInt32(new string(flagAndDateBits.Skip(15).Take(5).ToArray()), 2);
            int minute = System.Convert.ToInt32(new string(flagAndDateBits.Skip(20).Take(6).ToArray()), 2);
            int secound = System.Convert.ToInt32(new string(flagAndDateBits.Skip(26).Take(6).ToArray()), 2);


            // BitConverter reads the float in host byte order, which matches the packet's
            // little-endian order on little-endian machines; the value is then printed with a dot
            // and parsed back with the invariant culture below.
            var torqueadata = System.BitConverter.ToSingle(val.Skip(4).Take(4).ToArray(), 0);
            var torqueStr = torqueadata.ToStringWithDotSeperator();
            var torquetdata = System.BitConverter.ToSingle(val.Skip(8).Take(4).ToArray(), 0);
            var torqueTStr = torquetdata.ToStringWithDotSeperator();

            // Unsigned 16-bit little-endian: bytes 2C 01 become hex 012C, i.e. 300, and the result
            // is never negative.
            var angledata = System.Convert.ToInt32(
                System.BitConverter.ToString(
                    val.Skip(12)
                    .Take(2)
                    .Reverse<byte>()
                    .ToArray()
                    )
                    .Replace("-", "")
                , 16
                );

            var angletdata = System.Convert.ToInt32(
                System.BitConverter.ToString(
                    val.Skip(14)
                    .Take(2)
                    .Reverse<byte>()
                    .ToArray()
                    )
                    .Replace("-", "")
                , 16
                );

            // Bit string of byte 16, most significant first: bit 7 torque pass flag, bit 6 angle
            // pass flag, bits 5-3 preset type, bits 2-0 unit. Example: 0xD1 = 11010001 gives both
            // flags 1, preset type 2, unit 1.
            var statusPresetUnitBits = System.Convert.ToString(val.Skip(16).Take(1).First(), 2).PadLeft(8, '0');

            int torqueStatusBit = System.Convert.ToInt32(statusPresetUnitBits.First().ToString(), 2);
            int angleStatusBit = System.Convert.ToInt32(statusPresetUnitBits.Skip(1).First().ToString(), 2);
            int presetType = System.Convert.ToInt32(new string(statusPresetUnitBits.Skip(2).Take(3).ToArray()), 2);
            int units = System.Convert.ToInt32(new string(statusPresetUnitBits.Skip(5).Take(3).ToArray()), 2);

            torqueFasteningDetail.AngleResultStatus = (1 == angleStatusBit ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail);
            torqueFasteningDetail.TorqueResultStatus = (1 == torqueStatusBit ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail);
            // The enum casts are unchecked, so codes with no matching member pass through as plain
            // numbers.
            torqueFasteningDetail.PresetType = (ProtocolValues.PresetType)presetType;
            torqueFasteningDetail.TorqueUnit = (ProtocolValues.Units)units;
            torqueFasteningDetail.PeakAngle = angledata;
            torqueFasteningDetail.PeakTorque = Convert.ToDouble(torqueStr.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            torqueFasteningDetail.TargetAngle = angletdata;
            torqueFasteningDetail.TargetTorque = Convert.ToDouble(torqueTStr.Trim(), System.Globalization.CultureInfo.InvariantCulture);

            // Bytes 17-19 as a 24-bit little-endian value written out as 24 bits: top 6 bits
            // preset ID (0-63), next 9 batch count, last 9 cycle count (each 0-511). Example:
            // bytes 05 04 0C reverse to 0x0C0405, bits 000011 000000010 000000101, giving preset
            // 3, batch 2, cycle 5.
            var presetBatchCycleBits = System.Convert.ToString(
                 System.Convert.ToInt32(
                    System.BitConverter.ToString(
                        val.Skip(17)
                        .Take(3)
                        .ToArray()
                        .Reverse<byte>()
                        .ToArray()
                        )
                        .Replace("-", "")
                , 16), 2).PadLeft(24, '0');

            var presetId = System.Convert.ToInt32(new string(presetBatchCycleBits.Take(6).ToArray()), 2).ToString();
            torqueFasteningDetail.BatchCount = System.Convert.ToInt32(new string(presetBatchCycleBits.Skip(6).Take(9).ToArray()), 2);
            torqueFasteningDetail.CycleCount = System.Convert.ToInt32(new string(presetBatchCycleBits.Skip(15).Take(9).ToArray()), 2);

            // Zero or negative peak torque counts as counter-clockwise.
            if (torqueFasteningDetail.PeakTorque > 0)
            {
                torqueFasteningDetail.PresetDirection = ProtocolValues.PresetDirection.CW;
            }
            else
            {
                torqueFasteningDetail.PresetDirection = ProtocolValues.PresetDirection.CCW;
            }

            // Throws ArgumentOutOfRangeException when the decoded fields form no valid date, e.g.
            // month 0 or day 31 in a 30-day month.
            torqueFasteningDetail.CreatedDateTime = new System.DateTime(year, month, date, hour, minute, secound);

            // The final status follows the flag for the preset's own type; any other preset type
            // passes only when both flags are set.
            if (ProtocolValues.PresetType.Angle == torqueFasteningDetail.PresetType)
            {
                torqueFasteningDetail.FinalResultStatus = (1 == angleStatusBit ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail);
            }
            else if (ProtocolValues.PresetType.Torque == torqueFasteningDetail.PresetType)
            {
                torqueFasteningDetail.FinalResultStatus = (1 == torqueStatusBit ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail);
            }
            else
            {
                torqueFasteningDetail.FinalResultStatus = (1 == angleStatusBit && 1 == torqueStatusBit ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail);
            }

            torqueFasteningDetail.PresetID = presetId;
            return torqueFasteningDetail;
        }

        /// <summary>
        /// Input must be exactly 19 bytes: more throws here, and fewer makes Substring throw
        /// ArgumentOutOfRangeException; digit fields that are not numeric throw FormatException.
        /// </summary>
        internal static TorqueFasteningDetail ParseTorqueDataASCII(byte[] val)
        {
            // 0 to 5 char -> torque
            // 6 - torque unit
            // 7 to 11 char --> target torque
            // 12 -> torque result staus, P/F
            // 13 ->2 char -->pRESET 
            // 15 - 3 char -> cycle count
            // 18 - 1 char - > preset type

            TorqueFasteningDetail torqueFasteningDetail = new TorqueFasteningDetail();

            if (val.Count() > 19)
            {
                throw new System.Exception("Invalid data length " + Environment.NewLine + " " + string.Join(" ", val));
            }

            var valAscii = System.Text.Encoding.ASCII.GetString(val);

            var torqueStringStr = valAscii.Substring(0, 6);
            var torqueUnit = System.Convert.ToInt32(valAscii.Substring(6, 1));
            var targetTorquestringStr = valAscii.Substring(7, 5);
            var torqueResultStr = valAscii.Substring(12, 1);

            var presetIdStr = valAscii.Substring(13, 2);
            var cycleCountStr = valAscii.Substring(15, 3);
            var presetType = System.Convert.ToInt32(valAscii.Substring(18, 1));

            torqueFasteningDetail.PeakTorque = Convert.ToDouble(torqueStringStr.Trim(), System.Globalization.CultureInfo.InvariantCulture);

            if (torqueFasteningDetail.PeakTorque > 0)
            {
                torqueFasteningDetail.PresetDirection = ProtocolValues.PresetDirection.CW;
            }
            else
            {
                torqueFasteningDetail.PresetDirection = ProtocolValues.PresetDirection.CCW;
            }
            torqueFasteningDetail.TorqueUnit = (ProtocolValues.Units)torqueUnit;
            torqueFasteningDetail.TargetTorque = Convert.ToDouble(targetTorquestringStr.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            // Any character other than P counts as a fail.
            torqueFasteningDetail.TorqueResultStatus = torqueResultStr == "P" ? ProtocolValues.FasteningStatus.Pass : ProtocolValues.FasteningStatus.Fail;
            torqueFasteningDetail.PresetID = presetIdStr;
            torqueFasteningDetail.CycleCount = System.Convert.ToInt32(cycleCountStr);
            torqueFasteningDetail.PresetType = (ProtocolValues.PresetType)presetType;
            // The live layout has no timestamp field, so the record is stamped with the local time
            // at parsing and treated as the only record.
            torqueFasteningDetail.IsLastRecord = true;
            torqueFasteningDetail.CreatedDateTime = System.DateTime.Now;
            return torqueFasteningDetail;
        }

        internal static string EncodeCommandID(string iD)
        {
            var bytesToEncode = Encoding.UTF8.GetBytes(iD);
            return Convert.ToBase64String(bytesToEncode);
        }

        /// <summary>
        /// Inverse of EncodeCommandID; throws FormatException on text that is not valid Base64.
        /// </summary>
        internal static string DecodeCommandID(string iDEncoded)
        {
            var encodedDataAsBytes = Convert.FromBase64String(iDEncoded);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// The type must be an enum with int as its underlying type, since the boxed value is
        /// unboxed straight to int; names that share a value each get their own entry.
        /// </summary>
        internal static IEnumerable<EnumDescriptionValue> GetDescriptions(this Type type)
        {
            var descs = new List<EnumDescriptionValue>();
            var names = Enum.GetNames(type);
            foreach (var name in names)
            {
                var value = (int)Enum.Parse(type, name);
                descs.Add(new EnumDescriptionValue(name, value));
            }
            return descs;
        }

        /// <summary>
        /// Converts through newton-metres using exact, case-sensitive codes; an unknown code on
        /// either side yields 0. Example: 10 FTLB gives 10 / 0.73756, about 13.558 NM, times
        /// 8.85075, about 120.0 INLB.
        /// </summary>
        internal static double TorqueConversion(string from, string to, double value)
        {
            double toNmValue = ConvertToNm(from, value);
            return NmToOtherUnit(to, toNmValue);
        }


        /// <summary>
        /// Each factor is the number of target units in one newton-metre; ConvertToNm divides by
        /// the same factors, so the two are inverses up to rounding.
        /// </summary>
        private static double NmToOtherUnit(string unit, double value)
        {
            double returnValue = 0;
            if (unit == "NM")
            {
                returnValue = value;
            }
            else if (unit == "INLB")
            {
                returnValue = value * 8.8507461068334;
            }
            else if (unit == "FTLB")
            {
                returnValue = value * 0.73756214927727;
            }
            else if (unit == "KGCM")
            {
                returnValue = value * 10.197162129779;
            }
            else if (unit == "KGM")
            {
                returnValue = value * 0.10197162129779;
            }
            else if (unit == "INOZ")
            {
                returnValue = value * 141.61193227806;
            }
            else if (unit == "CNM")
            {
                returnValue = value * 100;
            }
            return returnValue;
        }

        private static double ConvertToNm(string unit, double value)
        {
            double toNmValue = 0;
            if (unit == "NM")
            {
                toNmValue = value;
            }
            else if (unit == "INLB")
            {
                toNmValue = value / 8.8507461068334;
            }
            else if (unit == "FTLB")
            {
                toNmValue = value / 0.73756214927727;
            }
            else if (unit == "KGCM")
            {
                toNmValue = value / 10.197162129779;
            }
            else if (unit == "KGM")
            {
                toNmValue = value / 0.10197162129779;
            }
            else if (unit == "INOZ")
            {
                toNmValue = value / 141.61193227806;
            }
            else if (unit == "CNM")
            {
                toNmValue = value / 100;
            }
            return toNmValue;
        }
    }
}
