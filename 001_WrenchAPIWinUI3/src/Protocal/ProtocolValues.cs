/*
 * Defines the numeric codes the wrench API shares: setting choices, status values, tool categories
 * and model identifiers. The settings writer converts many of these enums with Convert.ToInt32 and
 * sends the number as text, so each member's value, not its name, is what travels to the wrench.
 * Members without an explicit initializer take the previous value plus one, so inserting or
 * reordering such members shifts every value after them; in PresetDirectionAndLock, for example,
 * each lock-enabled entry is its lock-disabled counterpart plus 3 (CWLockDisabled 0, CWLockEnabled
 * 3). SleepTime values are minutes, which the writer pads to three digits. LedState and
 * LockUnlockState list 1 before 0, which does not matter because both values are set explicitly.
 * WrenchCategory gates several writes: they accept only Standard, Screwdriver and MicroCTECH,
 * while the offset write refuses only Screwdriver.
 */
namespace Wrench.API.WinUI3.Protocal {
	/// <summary>
	/// Contains values for total wrench protocol for enums, command etc.
	/// </summary>
	public static class ProtocolValues {
		/// <summary>
		/// Values used for Battery.
		/// </summary>
		public enum BatteryType {
			/// <summary>
			/// Disposable Mode.
			/// </summary>
			Alkaline = 0,
			/// <summary>
			/// High-Power Disposable Mode.
			/// </summary>
			Lithium,
			/// <summary>
			/// Rechargeable Mode.
			/// </summary>
			NiMh,
			/// <summary>
			/// Rechargeable Mode.
			/// </summary>
			RechargeablePack
		}


		/// <summary>
		/// Values used for calibration interval
		/// </summary>
		public enum CalibrationInterval {
			/// <summary>
			/// 0 month interval.
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// 3 months.
			/// </summary>
			ThreeMonth = 3,
			/// <summary>
			/// 6 months.
			/// </summary>
			SixMonth = 6,
			/// <summary>
			/// 12 months.
			/// </summary>
			TwelveMonth = 12
		}


		/// <summary>
		/// Values used wrenching calibration warnings.
		/// </summary>
		public enum CalibrationWarningCycles {
			/// <summary>
			/// No warning.
			/// </summary>
			WarningDisabled = 0,
			/// <summary>
			/// One hundred cycle.
			/// </summary>
			OneHundredCycle,
			/// <summary>
			/// Two hundred cycle.
			/// </summary>
			TwoHundredCycle,
			/// <summary>
			/// Three hundred cycle.
			/// </summary>
			ThreeHundredCycle,
			/// <summary>
			/// Four hundred cycle.
			/// </summary>
			FourHundredCycle,
			/// <summary>
			/// Five hundred cycle.
			/// </summary>
			FiveHundredCycle
		}


		/// <summary>
		/// Values used wrenching calibration after days warning.
		/// </summary>
		public enum CalibrationWarningDays {
			/// <summary>
			/// Disabled
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// One day.
			/// </summary>
			OneDay,
			/// <summary>
			/// Two day.
			/// </summary>
			TwoDay,
			/// <summary>
			/// Three day.
			/// </summary>
			ThreeDay,
			/// <summary>
			/// Four day.
			/// </summary>
			FourDay,
			/// <summary>
			/// Five day.
			/// </summary>
			FiveDay,
			/// <summary>
			/// Six day.
			/// </summary>
			SixDay,
			/// <summary>
			/// Seven day.
			/// </summary>
			SevenDay,
			/// <summary>
			/// Eight day.
			/// </summary>
			EightDay,
			/// <summary>
			/// Nine day.
			/// </summary>
			NineDay,
			/// <summary>
			/// Ten day.
			/// </summary>
			TenDay
		}


		/// <summary>
		/// Values used wrenching decimal default display setting.
		/// </summary>
		public enum DecimalMark {
			/// <summary>
			/// Decimal mark as dot represents US settings.
			/// </summary>
			USDeciamlmark = 0,
			/// <summary>
			/// Decimal mark as comma represents European settings.
			/// </summary>
			EuropeanDeciamlmark
		}


		/// <summary>
		/// Values used for wrench connection remote lock settings.
		/// </summary>
		public enum DisconnectLock {
			/// <summary>
			/// Disabled
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// Lock on connection until Unlock or Preset received.
			/// </summary>
			LockOnConnectUntilUnlockOrPresetReceived,
			/// <summary>
			/// Lock on disconnected until Unlock received.
			/// </summary>
			LockOnDisconnectUnlockOnConnect
		}


		/// <summary>
		/// Values for on/off settings behavior.
		/// </summary>
		public enum EnableDisable {
			/// <summary>
			/// Disbled.
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// Enabled.
			/// </summary>
			Enabled
		}


		/// <summary>
		/// Values used for fastening status.
		/// </summary>
		public enum FasteningStatus {
			/// <summary>
			/// On pass met its target or within window.
			/// </summary>
			Pass = 0,
			/// <summary>
			/// On fail did not met its target or out of window.
			/// </summary>
			Fail
		}


		/// <summary>
		/// Values used for wrench to use minimum or target values to turn on green led light.
		/// </summary>
		public enum GreenLEDOn {
			/// <summary>
			/// Onmly minimum value is used to turn on light.
			/// </summary>
			Minimum = 0,
			/// <summary>
			/// Only target value is used to turn on light.
			/// </summary>
			Target
		}


		/// <summary>
		/// Values for language supported by Wrench. Languages are enumerator values.
		/// </summary>
		public enum Language {
			/// <summary>
			/// English language.
			/// </summary>
			English = 0,
			/// <summary>
			/// French language.
			/// </summary>
			French,
			/// <summary>
			/// Spanish language.
			/// </summary>
			Spanish,
			/// <summary>
			/// German language.
			/// </summary>
			German,
			/// <summary>
			/// Italian language.
			/// </summary>
			Italian,
			/// <summary>
			/// Dutch language.
			/// </summary>
			Dutch,
			/// <summary>
			/// Portuguese language.
			/// </summary>
			Portuguese
		}

		/// <summary>
		/// Values used for LED state.
		/// </summary>
		public enum LedState {
			/// <summary>
			/// Turn led on.
			/// </summary>
			TurnOn = 1,
			/// <summary>
			/// Turn led off.
			/// </summary>
			TurnOff = 0
		}


		/// <summary>
		/// Values used for wrench to lock or unlock its operation behavior.
		/// </summary>
		public enum LockUnlockState {
			/// <summary>
			/// Lock wrench Up/Down counter and operation.
			/// </summary>
			Lock = 1,
			/// <summary>
			/// Unlock wrench up/down counter and operations.
			/// </summary>
			Unlock = 0
		}


		/// <summary>
		/// Values used for remote torque hold data precision status.
		/// </summary>
		public enum Precision {
			/// <summary>
			/// 1s precision.
			/// </summary>
			Ones = 0,
			/// <summary>
			/// 0.1s precision.
			/// </summary>
			Tenths,
			/// <summary>
			/// 0.01s precision.
			/// </summary>
			Hundredths,
			/// <summary>
			/// 0.001s precision.
			/// </summary>
			Thousandths,
			/// <summary>
			/// Precision not available.
			/// </summary>
			NotAvailable
		}


		/// <summary>
		/// Values used for wrench preset direction during torque operations.
		/// </summary>
		public enum PresetDirection {
			/// <summary>
			/// Clockwise /up.
			/// </summary>
			CW = 0,
			/// <summary>
			/// Counter Clockwise /down.
			/// </summary>
			CCW,
			/// <summary>
			/// Both
			/// </summary>
			Both
		}


		/// <summary>
		/// Values used for preset direction and lock during torque operations.
		/// </summary>
		public enum PresetDirectionAndLock {
			/// <summary>
			/// Prest with cw direction with lock disabled.
			/// </summary>
			CWLockDisabled,
			/// <summary>
			/// Prest with ccw direction with lock disabled.
			/// </summary>
			CCWLockDisabled,
			/// <summary>
			/// Prest with both direction with lock disabled.
			/// </summary>
			BOTHLockDisabled,
			/// <summary>
			/// Prest with cw direction with lock enabled.
			/// </summary>
			CWLockEnabled,
			/// <summary>
			/// Prest with ccw direction with lock enabled.
			/// </summary>
			CCWLockEnabled,
			/// <summary>
			/// Prest with both direction with lock enabled.
			/// </summary>
			BOTHLockEnabled
		}


		/// <summary>
		/// Values used for wrench preset selections.
		/// </summary>
		public enum PresetType {
			/// <summary>
			/// Torque preset.
			/// </summary>
			Torque=0,
			/// <summary>
			/// Angle preset.
			/// </summary>
			Angle,
			/// <summary>
			/// Torque then angle preset.
			/// </summary>
			TorqueThenAngle,
			/// <summary>
			/// Torque and angle preset.
			/// </summary>
			TorqueAndAngle,
			/// <summary>
			/// Prevailing torque preset.
			/// </summary>
			PrevailingTorque
		}


		/// <summary>
		/// Values used for wrench sleep mode.
		/// </summary>
		public enum SleepTime {
			/// <summary>
			/// 2 minute
			/// </summary>
			TwoMinute=2,
			/// <summary>
			/// 5 minute
			/// </summary>
			FiveMinute=5,
			/// <summary>
			/// 10 minute
			/// </summary>
			TenMinute=10,
			/// <summary>
			/// 30 minute
			/// </summary>
			ThirtyMinute=30,
			/// <summary>
			/// 60 minute
			/// </summary>
			SixtyMinute=60,
			/// <summary>
			/// 120 minute
			/// </summary>
			OneHundredTwentyMinute=120,
			/// <summary>
			/// 480 minute
			/// </summary>
			FourHundredEightyMinute=480
		}


		/// <summary>
		/// Values used for wrench target beep settings.
		/// </summary>
		public enum TargetBeep {
			/// <summary>
			/// No beeping when in target range.
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// Beeping when minimum value is met.
			/// </summary>
			Minimum = 1,
			/// <summary>
			/// Beeping only when in target range.
			/// </summary>
			Target = 2,
			/// <summary>
			/// Beeping when minimum value is met and in target range.
			/// </summary>
			Both = 3
		}


		/// <summary>
		/// Values for unit supported by Wrench. Units are enumerator values.
		/// </summary>
		public enum Units {
			/// <summary>
			/// FT-LBs unit.
			/// </summary>
			FTLB = 0,
			/// <summary>
			/// IN-LBS unit.
			/// </summary>
			INLB,
			/// <summary>
			/// NM unit.
			/// </summary>
			NM,
			/// <summary>
			/// KG-CM unit.
			/// </summary>
			KGCM,
			/// <summary>
			/// KG-M unit.
			/// </summary>
			KGM,
			/// <summary>
			/// IN-OZ unit.
			/// </summary>
			INOZ,
			/// <summary>
			/// CN-M unit.
			/// </summary>
			CNM
		}


		/// <summary>
		/// Values used for wrench vibration when target is reached or not reached.
		/// </summary>
		public enum Vibrate {
			/// <summary>
			/// No vibration.
			/// </summary>
			Disabled = 0,
			/// <summary>
			/// Vibration for minimum value is reached.
			/// </summary>
			Minimum = 1,
			/// <summary>
			/// Vibration for target value is reached .
			/// </summary>
			Target = 2
		}


		/// <summary>
		/// Enum values for wrench different categories.
		/// </summary>
		public enum WrenchCategory {
			/// <summary>
			/// Standard wrench category.
			/// </summary>
			Standard = 0,
			/// <summary>
			/// Screw driver wrench category.
			/// </summary>
			Screwdriver,
			/// <summary>
			/// Micro wrench category.
			/// </summary>
			MicroCTECH,
			/// <summary>
			/// CTM wrench category.
			/// </summary>
			CTM,
			/// <summary>
			/// EBT wrench category.
			/// </summary>
			EBT,
			/// <summary>
			/// Unknown wrench category.
			/// </summary>
			UNKNOWN,
			/// <summary>
			/// CTECH-B Standard wrench category.
			/// </summary>
			StandardCTECHB,
			/// <summary>
			/// CTECH-B Screw driver wrench category.
			/// </summary>
			ScrewdriverCTECHB,
			/// <summary>
			/// CTECH-B Micro wrench category.
			/// </summary>
			MicroCTECHB
		}


		/// <summary>
		/// Values for model if supported by wrench.
		/// </summary>
		internal enum WrenchModelId {
			// Hitorque values.
			Inlb240 = 0x00,
			/// <summary>
			/// This first group is not contiguous. No member uses 0x01 here, or 0x06 and 0x07 after
			/// Ftlb600, so casting one of those numbers gives a value with no name.
			/// </summary>
			Ftlb100 = 0x02,
			Ftlb250 = 0x03,
			Ftlb300 = 0x04,
			/// <summary>
			/// Ftlb600 is 0x05, the last foot-pound entry before the gap; the group resumes at
			/// Nm135 with 0x08.
			/// </summary>
			Ftlb600 = 0x05,
			/// <summary>
			/// The newton-metre models of this group take 0x08 through 0x0B, in rising order of the
			/// number in their names.
			/// </summary>
			Nm135 = 0x08,
			Nm340 = 0x09,
			Nm400 = 0x0A,
			Nm650 = 0x0B,
			/// <summary>
			/// Unknown is 0x0C and sits right after the first group rather than at the end, so
			/// sorting by value places it before every CTECH-B, screwdriver and micro model.
			/// </summary>
			Unknown = 0x0C,

			// CTECH-B model Standard wrench values.
			FtlbCTECHBStandard100 = 0x16,
			/// <summary>
			/// The CTECH-B standard models take only 0x16 and 0x17; 0x0D through 0x15 have no
			/// member.
			/// </summary>
			FtlbCTECHBStandard250 = 0x17,

			// Screw driver values.
			InlbScrewdriver80 = 0x1E,
			/// <summary>
			/// Screwdriver models run without gaps from 0x1E to 0x22, in the block after the
			/// CTECH-B values.
			/// </summary>
			NmScrewdriver9 = 0x1F,
			/// <summary>
			/// InozScrewdriver100 and CNmScrewdriver70 use the IN-OZ and CN-M units, which also
			/// appear in the Units enum.
			/// </summary>
			InozScrewdriver100 = 0x20,
			CNmScrewdriver70 = 0x21,
			/// <summary>
			/// InlbScrewdriver20 is 0x22, the highest screwdriver value; 0x23 through 0x31 have no
			/// member before the micro block.
			/// </summary>
			InlbScrewdriver20 = 0x22,

			// Micro wrench values.
			InlbMicro240 = 0x32,
			/// <summary>
			/// Micro models fill 0x32 to 0x39 with no gaps, and their names mix inch-pound,
			/// newton-metre and foot-pound units.
			/// </summary>
			InlbMicro100 = 0x33,
			NmMicro30 = 0x34,
			NmMicro12 = 0x35,
			/// <summary>
			/// FtlbMicro100 shares its unit and number with Ftlb100 (0x02) and
			/// FtlbCTECHBStandard100 (0x16), so only the value range tells these families apart.
			/// </summary>
			FtlbMicro100 = 0x36,
			NmMicro135 = 0x37,
			InlbMicro300 = 0x38,
			/// <summary>
			/// NmMicro33 has the largest value, 0x39, so no member of this enum goes above that
			/// number.
			/// </summary>
			NmMicro33 = 0x39
		}
	}
}
