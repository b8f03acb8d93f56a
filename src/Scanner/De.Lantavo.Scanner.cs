/*
 * The scanner's status as the scan service reports it.
 */
using System;

namespace De.Lantavo.Scanner
{
	/// <summary>
	/// None is the default and, in the tests, the value after the service fails.
	/// </summary>
	public enum LantavoScannerHardwareState { None, Ready, Busy, Error }

	public enum LantavoScannerDocumentState { None, Empty, Loaded }

	public enum LantavoScannerButtonState { None, Released, Pressed }

	/// <summary>
	/// One answer of RetrieveScannerStatus: the three states plus firmware and serial number, which
	/// the tests see forwarded to the scanner controller.
	/// </summary>
	public class LantavoScannerStatus
	{
		public LantavoScannerDocumentState DocumentStatus { get; set; }
		public LantavoScannerHardwareState HardwareStatus { get; set; }
		public LantavoScannerButtonState ButtonStatus { get; set; }
		public String FirmwareVersion { get; set; }
		public String SerialNumber { get; set; }
	}

	/// <summary>
	/// The three states of one status; a null status gives None for each.
	/// </summary>
	public class LantavoScannerStateInfo
	{
		/// <summary>
		/// Get-only, so an instance is fixed once built and a change needs a new one.
		/// </summary>
		public LantavoScannerDocumentState DocumentStatus { get; }
		public LantavoScannerHardwareState HardwareStatus { get; }
		public LantavoScannerButtonState ButtonStatus { get; }

		/// <summary>
		/// All three states stay None.
		/// </summary>
		public LantavoScannerStateInfo()
		{ }

		public LantavoScannerStateInfo(LantavoScannerStatus status)
		{
			if (status == null) return;
			this.DocumentStatus = status.DocumentStatus;
			this.HardwareStatus = status.HardwareStatus;
			this.ButtonStatus = status.ButtonStatus;
		}

		/// <summary>
		/// Compares all three states by value; null gives false.
		/// </summary>
		public Boolean ValueEquals(LantavoScannerStateInfo other)
		{
			return other != null && other.DocumentStatus == this.DocumentStatus && other.HardwareStatus == this.HardwareStatus && other.ButtonStatus == this.ButtonStatus;
		}
	}
}
