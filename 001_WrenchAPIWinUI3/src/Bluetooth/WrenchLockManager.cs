/*
 * Reads and writes the wrench's preset, menu and disconnect locks, and sends a lock or unlock
 * command, all through the shared WrenchBluetoothConnector.Instance. Each lock's read and write
 * use the same identifier ("10", "16" or "29"). In both directions the value crosses the link as
 * the enum's integer written as decimal text. On failure, reads give the caller null plus the
 * ErrorCheck, and writes reduce every result to that ErrorCheck alone.
 */
namespace Wrench.API.WinUI3.Bluetooth
{
    using System;
    using Wrench.API.WinUI3.Models;
    using static Wrench.API.WinUI3.Protocal.ProtocolValues;

    /// <summary>
    /// Wrench lockmanager operation helps to read and write settings between application and physical wrench.
    /// </summary>
    public class WrenchLockManager
    {
        /// <summary>
        /// This method reads preset lock from physical wrench.
        /// </summary>
        /// <param name="readCallback">Preset lock reading response.</param>
        public void ReadPresetLock(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                // Throws before any request is sent, because the result can only come back through
                // the callback; every method here checks its callback this way.
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "10",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // The text is parsed as an integer and cast to EnableDisable. The cast does
                    // not check that the number names a defined member, so an unexpected 7 arrives
                    // as (EnableDisable)7 rather than failing. Non-numeric text makes
                    // Convert.ToInt32 throw FormatException.
                    readCallback((EnableDisable)Convert.ToInt32(val), b);
                }
            });
        }

        /// <summary>
        /// This method reads menu lock from physical wrench.
        /// </summary>
        /// <param name="readCallback">Menu lock readin response.</param>
        public void ReadMenuLock(Action<EnableDisable?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "16",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // Same conversion as the preset lock, applied to the menu lock reply.
                    readCallback((EnableDisable)Convert.ToInt32(val), b);
                }
            });
        }

        /// <summary>
        /// This method reads dis-connect lock from physical wrench.
        /// </summary>
        /// <param name="readCallback">Disconnect lock reading response.</param>
        public void ReadDisconnectLock(Action<DisconnectLock?, ErrorCheck> readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException(nameof(readCallback));
            }

            WrenchBluetoothConnector.Instance.ReadData(
                "29",
                (val, b) =>
            {
                if (b.HasError)
                {
                    readCallback(null, b);
                }
                else
                {
                    // Converted to DisconnectLock with the same unchecked cast, so the result need
                    // not be a named member.
                    readCallback((DisconnectLock)Convert.ToInt32(val), b);
                }
            });
        }

        /// <summary>
        /// This method writes preset lock to physical wrench.
        /// </summary>
        /// <param name="writeCallback">Preset lock writing response.</param>
        /// <param name="presetLock">Preset lock.</param>
        public void WritePresetLock(Action<ErrorCheck> writeCallback, EnableDisable presetLock)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            // The enum is sent as its underlying integer in decimal text; for example, a member
            // with value 1 goes out as "1", the form ReadPresetLock parses back.
            WrenchBluetoothConnector.Instance.WriteData(
                "10",
                Convert.ToInt32(presetLock).ToString(),
                (val, b) =>
                {
                    // Only the ErrorCheck reaches the caller; the value the connector returns for
                    // a write is discarded.
                    writeCallback(b);
                });
        }

        /// <summary>
        /// This method writes menu lock to physical wrench.
        /// </summary>
        /// <param name="writeCallback">Menu lock writing response.</param>
        /// <param name="menuLock">Menu lock.</param>
        public void WriteMenuLock(Action<ErrorCheck> writeCallback, EnableDisable menuLock)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            WrenchBluetoothConnector.Instance.WriteData(
                "16",
                Convert.ToInt32(menuLock).ToString(),
                (val, b) =>
                {
                    // As with the preset lock, the caller learns the outcome only from this
                    // ErrorCheck.
                    writeCallback(b);
                });
        }

        /// <summary>
        /// This method writes disconnect lock to physical wrench.
        /// </summary>
        /// <param name="writeCallback">Disconnect lock writing response.</param>
        /// <param name="disconnectLock">Disconnect lock.</param>
        public void WriteDisconnectLock(Action<ErrorCheck> writeCallback, DisconnectLock disconnectLock)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            // Uses identifier "29", the same one ReadDisconnectLock reads, with the DisconnectLock
            // integer sent as text.
            WrenchBluetoothConnector.Instance.WriteData(
                "29",
                Convert.ToInt32(disconnectLock).ToString(),
                (val, b) =>
                {
                    writeCallback(b);
                });
        }

        /// <summary>
        /// This method writes lock unlock wrench to physical wrench.
        /// </summary>
        /// <param name="writeCallback">Lock unlock wrench writing response.</param>
        /// <param name="wrenchLockState">Wrench lock state.</param>
        public void WriteLockUnlockWrench(Action<ErrorCheck> writeCallback, LockUnlockState wrenchLockState)
        {
            if (writeCallback == null)
            {
                throw new ArgumentNullException(nameof(writeCallback));
            }

            // Lock and unlock share one write on "24", and the LockUnlockState integer chooses
            // which; no read in this class uses that identifier.
            WrenchBluetoothConnector.Instance.WriteData(
                "24",
                Convert.ToInt32(wrenchLockState).ToString(),
                (val, b) =>
                {
                    // Whether the command succeeded is known only from the ErrorCheck passed
                    // through here.
                    writeCallback(b);
                });
        }
    }
}
