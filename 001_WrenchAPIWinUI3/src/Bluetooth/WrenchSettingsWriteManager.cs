/*
 * Turns each wrench setting into a two-character command code plus a text value and passes both to
 * WrenchBluetoothConnector.Instance.WriteData. Only the write's ErrorCheck is forwarded to the
 * caller's callback; the value argument of the write result is dropped. Every method throws
 * ArgumentNullException straight away for a null callback. Range violations and unsupported tools
 * are reported through the callback with HasError set, and nothing is written. Enum settings are
 * sent as the enum's integer value in decimal text, so the numbers in ProtocolValues are what the
 * wrench receives. Backlight, the three torque modes and offset first read the wrench category
 * through a new WrenchIdentificationManager, and they write only from inside that read's callback;
 * a failed read reaches the caller unchanged.
 */
using Wrench.API.WinUI3.Models;
using Wrench.API.WinUI3.Protocal;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

namespace Wrench.API.WinUI3.Bluetooth {
	/// <summary>
	/// This class provides methods for configure different setting of wrench etc.
	/// It abstracts underlying bluetooth write method call.
	/// </summary>
	public class WrenchSettingsWriteManager {
		/// <summary>
		/// Asynchronously deletes all saved "Offline Queued TORQUE DATA". Fill-Status for results is returned via callback.
		/// </summary>
		/// <param name="writeCallback">Delegate callback for result of delete operation.</param>
		public void WriteDeleteOfflineQueuedTorque( System.Action<ErrorCheck> writeCallback ) {
			// The null check runs before any device access, so a missing callback fails at the
			// call site with an exception instead of losing the result.
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Command "44" always carries the fixed value "1"; the method takes no data argument
			// of its own.
			WrenchBluetoothConnector.Instance.WriteData( "44", "1", ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Asynchronously sets the repeat "TORQUE CYCLE COUNT" (the number of times the wrench will repeat the torque cycle). Fill-Status for results is returned via callback.
		/// </summary>
		/// <param name="writeCallback">Delegate callback for result of repeat operation.</param>
		/// <param name="repeatTorqueCycleNumber">Int value for the Wrench to repeat Torque Cycle. Should be in range from 1 to 999</param>
		public void WriteRepeatTorqueCycle( System.Action<ErrorCheck> writeCallback, int repeatTorqueCycleNumber ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Both bounds are inclusive, so 1 and 999 pass. The check also keeps the padded text
			// at exactly three digits, which 1000 ("1000") or a negative number ("-005") would
			// not.
			if( repeatTorqueCycleNumber < 1 || repeatTorqueCycleNumber > 999 ) {
				writeCallback( new ErrorCheck() {
					HasError = true,
					Error = "Value should be in range from 1 to 999."
				} );

				// Returning after the error callback means the caller gets one result and no
				// command is sent.
				return;
			}

			// Format "000" pads with leading zeros, so 7 becomes "007" and 42 becomes "042",
			// giving command "26" a fixed three-character value.
			WrenchBluetoothConnector.Instance.WriteData( "26", repeatTorqueCycleNumber.ToString( "000" ), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// To disconnect from currently connected wrench.
		/// </summary>
		/// <param name="writeCallback">Disconnect callback with error result.</param>
		public void WriteDisconnectConnection( Action<ErrorCheck> writeCallback ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// The callback goes straight to the connector's Disconnect; no command code or value
			// is built here.
			WrenchBluetoothConnector.Instance.Disconnect( writeCallback );
		}

		/// <summary>
		/// Sets the instrument “clock” to the value provided in the function call.It takes two input values, date and time, which are given in 24-hour format.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="datetime">Date and 24 hr time format datetime parameter to set date and time on wrench</param>
		public void WriteDateTime( Action<ErrorCheck> writeCallback, DateTime datetime ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// The custom format gives twelve digits: two-digit month, two-digit day, four-digit
			// year, then 24-hour hour and minute. Seconds and fractions are dropped, and the
			// DateTime is not converted between time zones first.
			WrenchBluetoothConnector.Instance.WriteData( "22", datetime.ToString( "MMddyyyyHHmm" ), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Used to choose the condition in which the “OK” and Green LED’s will be turned on.Two options exist.
		/// Minimum Torque Value is reached – For use with snug,nut runner,or torque limiting mode applications where only the minimum torque value needs to be reach and the target torque is superfluous.
		/// Target Torque Value is reached – For use with precise torque applications and success can only occur when the torque is in the defined target range.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="greenLed">GreenLEDOn enum</param>
		public void WriteGreenLed( Action<ErrorCheck> writeCallback, GreenLEDOn greenLed ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Convert.ToInt32 gives the enum's underlying number, so Minimum sends "0" and Target
			// sends "1" on command "46".
			WrenchBluetoothConnector.Instance.WriteData( "46", Convert.ToInt32( greenLed ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Used to adjust the torque calibration routine for specific battery chemistry.
		/// Options:
		/// * Alkaline
		/// * Lithium
		/// * NiMH
		/// * Rechargeable Pack
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="batteryType">BatteryType enum</param>
		public void WriteBatteryType( Action<ErrorCheck> writeCallback, BatteryType batteryType ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// BatteryType values run 0 to 3 in declaration order, so NiMh sends "2" and
			// RechargeablePack sends "3". Reordering that enum would change what the wrench
			// receives.
			WrenchBluetoothConnector.Instance.WriteData( "07", Convert.ToInt32( batteryType ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Used to enable the ability to transmit torque data collected during operation to the connected Bluetooth device in real time.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="enableDisable">EnableDisable enum</param>
		public void WriteOnlineBackup( Action<ErrorCheck> writeCallback, EnableDisable enableDisable ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Disabled sends "0" and Enabled sends "1" on command "45". Key beep and backlight use
			// the same EnableDisable mapping.
			WrenchBluetoothConnector.Instance.WriteData( "45", Convert.ToInt32( enableDisable ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// This is a characteristic write callback function to enable the User to toggle the LEDs ON or OFF.
		/// </summary>
		/// <param name="writeCallback">Action delegate for writing LED setting data</param>
		/// <param name="ledState">LED state enum value indicating on/off state</param>
		public void WriteLedOnOff( Action<ErrorCheck> writeCallback, LedState ledState ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// LedState sets its values explicitly, so TurnOn sends "1" and TurnOff sends "0"
			// whatever order the members are declared in.
			WrenchBluetoothConnector.Instance.WriteData( "23", Convert.ToInt32( ledState ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// This is a characteristic write callback function to enable a vibration when the required torque it's achieved.
		/// </summary>
		/// <param name="writeCallback">Action delegate for writing vibration setting data</param>
		/// <param name="vibrationState">Vibrate enum value indicating when the wrench vibrates</param>
		public void WriteVibratorState( Action<ErrorCheck> writeCallback, Vibrate vibrationState ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Vibrate maps Disabled, Minimum and Target to "0", "1" and "2" on command "00".
			WrenchBluetoothConnector.Instance.WriteData( "00", Convert.ToInt32( vibrationState ).ToString(), ( val, error ) => writeCallback( error ) );
		}



		/// <summary>
		/// Generic Command to change the sleep time setting in devices.
		/// </summary>
		/// <param name="writeCallback">Delegate callback for result of sleep instruments operation.</param>
		/// <param name="sleepTime">SleepTime enum value in minutes, sent as a three digit number.</param>
		public void WriteSleepTime( Action<ErrorCheck> writeCallback, SleepTime sleepTime ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Unlike the other enum writes, this one pads to three digits: TwoMinute (2) becomes
			// "002", ThirtyMinute becomes "030" and FourHundredEightyMinute becomes "480".
			WrenchBluetoothConnector.Instance.WriteData( "01", Convert.ToInt32( sleepTime ).ToString( "000" ), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to change selected display language
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="language">Language enum for selected language type. Supported Languages: English,French,Spanish, German, Italian, Dutch, Portuguese.</param>
		public void WriteLanguage( Action<ErrorCheck> writeCallback, Language language ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Language members run from English as 0 to Portuguese as 6, so each sends a single
			// digit; German, for example, sends "3".
			WrenchBluetoothConnector.Instance.WriteData( "03", Convert.ToInt32( language ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to set the torque cycle count back to 0000 on demand.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		public void WriteClearCycleCount( Action<ErrorCheck> writeCallback ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// The method takes no argument; the fixed value "0" on command "04" requests the
			// reset.
			WrenchBluetoothConnector.Instance.WriteData( "04", "0", ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to enable or disable the Key Beep sound (internal Buzzer).
		/// </summary>
		/// <param name="writeCallback">Write callback delegate.</param>
		/// <param name="keyBeep">EnableDisable enum for enable or disable settings of key beep sounds.</param>
		public void WriteKeyBeep( Action<ErrorCheck> writeCallback, EnableDisable keyBeep ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// Key beep uses command "05" with "0" for Disabled and "1" for Enabled, and it does no
			// tool-type check.
			WrenchBluetoothConnector.Instance.WriteData( "05", Convert.ToInt32( keyBeep ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to toggle (Enable/Disable) the backlight settings of the LCD display. It uses display backlight selection protocol command 06.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate result</param>
		/// <param name="backLight">EnableDisable enum for backlight to enable or disable</param>
		public void WriteToggleBackLight( Action<ErrorCheck> writeCallback, EnableDisable backLight ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// A new identification manager is created on every call, and the category result
			// decides whether the backlight write happens at all.
			var identificationFlow = new WrenchIdentificationManager();
			// The whole write runs inside this callback, so writeCallback is called only after the
			// category result has been delivered.
			identificationFlow.ReadWrenchCategory( ( wrenchCategory, error ) => {
				// A failed category read is passed on as it is, with no write.
				if( error.HasError ) {
					writeCallback( error );
					return;
				}
				// Only Screwdriver, Micro and Standard wrenches support this setting.
				if( wrenchCategory is not ( WrenchCategory.Screwdriver or WrenchCategory.MicroCTECH or WrenchCategory.Standard ) ) {
					// Every other category gets this error and no write, including CTM, EBT,
					// UNKNOWN and all three CTECH-B variants.
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "This feature is not supported by the connected tool."
					} );

					return;
				}

				// The backlight goes out on command "06" as "0" or "1". Only this write's
				// ErrorCheck reaches the caller.
				WrenchBluetoothConnector.Instance.WriteData( "06", Convert.ToInt32( backLight ).ToString(), ( val, error ) => writeCallback( error ) );
			} );
		}


		/// <summary>
		/// Generic Command to Enable/Disable Prevailing Torque Mode settings of the Instrument.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="state">EnableDisable enum for Prevailing Torque Mode state</param>
		public void WriteEnableDisablePrevailingTorqueMode( Action<ErrorCheck> writeCallback, EnableDisable state ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			var identificationFlow = new WrenchIdentificationManager();
			identificationFlow.ReadWrenchCategory( ( wrenchCategory, error ) => {
				// A failed category read is passed on as it is, with no write.
				if( error.HasError ) {
					writeCallback( error );
					return;
				}
				// This is the same three-category gate as the backlight write: Screwdriver,
				// MicroCTECH and Standard only.
				if( wrenchCategory is not ( WrenchCategory.Screwdriver or WrenchCategory.MicroCTECH or WrenchCategory.Standard ) ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "This feature is not supported by the connected tool."
					} );

					return;
				}

				// Prevailing torque shares command "08" with the THEN and AND modes. Each mode has
				// its own pair of codes, here "7" to enable and "6" to disable.
				string data = "7";
				// Only Disabled picks the disabling code, so Enabled, or any other value cast to
				// the enum, sends "7".
				if( state == EnableDisable.Disabled ) {
					data = "6";
				}

				WrenchBluetoothConnector.Instance.WriteData( "08", data, ( val, error ) => writeCallback( error ) );
			} );
		}


		/// <summary>
		/// Generic Command to Enable/Disable THEN Mode settings of the Instrument.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="state">EnableDisable enum for THEN state</param>
		public void WriteEnableDisableTHENMode( Action<ErrorCheck> writeCallback, EnableDisable state ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			var identificationFlow = new WrenchIdentificationManager();
			identificationFlow.ReadWrenchCategory( ( wrenchCategory, error ) => {
				// A failed category read is passed on as it is, with no write.
				if( error.HasError ) {
					writeCallback( error );
					return;
				}
				// Before choosing a code, the THEN mode applies the same category gate as the
				// other mode writes.
				if( wrenchCategory is not ( WrenchCategory.Screwdriver or WrenchCategory.MicroCTECH or WrenchCategory.Standard ) ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "This feature is not supported by the connected tool."
					} );

					return;
				}

				// THEN mode uses "1" to enable and "0" to disable on command "08"; any value other
				// than Disabled sends "1".
				string data = "1";
				if( state == EnableDisable.Disabled ) {
					data = "0";
				}

				WrenchBluetoothConnector.Instance.WriteData( "08", data, ( val, error ) => writeCallback( error ) );
			} );
		}


		/// <summary>
		/// Generic Command to Enable/Disable AND Mode settings of the Instrument.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="state">EnableDisable enum for AND state</param>
		public void WriteEnableDisableANDMode( Action<ErrorCheck> writeCallback, EnableDisable state ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			var identificationFlow = new WrenchIdentificationManager();
			identificationFlow.ReadWrenchCategory( ( wrenchCategory, error ) => {
				// A failed category read is passed on as it is, with no write.
				if( error.HasError ) {
					writeCallback( error );
					return;
				}
				// The AND mode is also restricted to Screwdriver, MicroCTECH and Standard tools.
				if( wrenchCategory is not ( WrenchCategory.Screwdriver or WrenchCategory.MicroCTECH or WrenchCategory.Standard ) ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "This feature is not supported by the connected tool."
					} );

					return;
				}

				// AND mode uses "3" and "2" on the same command "08". The three mode pairs, 0/1,
				// 2/3 and 6/7, never share a code.
				string data = "3";
				if( state == EnableDisable.Disabled ) {
					data = "2";
				}

				WrenchBluetoothConnector.Instance.WriteData( "08", data, ( val, error ) => writeCallback( error ) );
			} );
		}


		/// <summary>
		/// Generic Command to set the decimal mark of the wrench display mode.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="decimalMark">DecimalMark settings enum for mode should use comma (,) or a period (.)</param>
		public void WriteDecimalMark( Action<ErrorCheck> writeCallback, DecimalMark decimalMark ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// DecimalMark sends "0" for the dot setting and "1" for the comma setting on command
			// "09".
			WrenchBluetoothConnector.Instance.WriteData( "09", Convert.ToInt32( decimalMark ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to set Target Beep mode of Devices.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="targetBeep">TargetBeep settings enum for when wrench should beep.</param>
		public void WriteTargetBeep( Action<ErrorCheck> writeCallback, TargetBeep targetBeep ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			// TargetBeep values are set explicitly from 0 to 3, so Both sends "3" on command "13".
			WrenchBluetoothConnector.Instance.WriteData( "13", Convert.ToInt32( targetBeep ).ToString(), ( val, error ) => writeCallback( error ) );
		}


		/// <summary>
		/// Generic Command to modify the wrench average calculation used to compensate for that specific tool from -15000 to 15000.
		/// </summary>
		/// <param name="writeCallback">Write callback delegate</param>
		/// <param name="wrenchOffset">Int offset value to be set with numeric value ranges between -15000 to 15000.</param>
		public void WriteWrenchOffset( Action<ErrorCheck> writeCallback, int wrenchOffset ) {
			if( writeCallback == null ) {
				throw new ArgumentNullException( nameof( writeCallback ) );
			}

			var identificationFlow = new WrenchIdentificationManager();
			// Offset also waits for the category, but here only Screwdriver is refused; every
			// other category, UNKNOWN included, goes on to the range check.
			identificationFlow.ReadWrenchCategory( ( wrenchCategory, error ) => {
				// A failed category read is passed on as it is, with no write.
				if( error.HasError ) {
					writeCallback( error );
					return;
				}
				// This check comes first, so a screwdriver gets the screwdriver message even when
				// the offset is also out of range.
				if( wrenchCategory is WrenchCategory.Screwdriver ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "Screwdriver doesn't support offset writing."
					} );

					return;
				}

				// The pattern is inclusive at both ends: -15000 and 15000 pass, while -15001 and
				// 15001 fail.
				if( wrenchOffset is < -15000 or > 15000 ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "Offset value should be in range from -15000 to 15000."
					} );

					return;
				}

				if( wrenchOffset.ToString().Count() > 6 ) {
					writeCallback( new ErrorCheck() {
						HasError = true,
						Error = "Offset value should contain max 6 characters only."
					} );

					return;
				}

				// The offset is sent unpadded as plain decimal text, so 250 goes as "250" and -42
				// as "-42" on command "15".
				WrenchBluetoothConnector.Instance.WriteData( "15", wrenchOffset.ToString(), ( val, error ) => writeCallback( error ) );
			} );
		}
	}
}
