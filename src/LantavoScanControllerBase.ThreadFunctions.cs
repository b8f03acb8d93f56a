/*
 * Polls the scan service for status and pushes the active scanner to it. UpdateScannerStatusAsync
 * copies the service's status into the controller's change-notifying properties. A missing
 * service, a failed call or a null status counts as disconnected and clears the identity fields.
 * Its Boolean task result reports whether a status was obtained. DoSetActiveScanner sends an XML
 * deep copy of the active scanner, or null when none is active.
 */
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace De.Lantavo.Client.Common.Controllers
{
	public partial class LantavoScanControllerBase
	{
		/// <summary>
		/// Completes synchronously. Setting ScanServiceConnectionStatus and ScannerHardwareStatus
		/// here can run DoSetActiveScanner and RetrieveScannerInformation within the same call
		/// through This_PropertyChanged.
		/// </summary>
		private Task<Boolean> UpdateScannerStatusAsync(CancellationToken cancellationToken)
		{
			LantavoScannerStatus scannerStatus = null;

			if (this.ScanService != null)
			{
				try
				{
					scannerStatus = this.ExecuteServiceProxyCall(this.ScanService.RetrieveScannerStatus);
				}
				catch (Exception ex)
				{
					// Failures are logged only at debug level and then reported below as a
					// disconnected scanner.
					LantavoTracer.TraceDebug("Error when calling {0}(): {1}.", nameof(this.ScanService.RetrieveScannerStatus), ex.MessageAndType());
				}
			}

			if (scannerStatus != null)
			{
				this.ScannerDocumentStatus = scannerStatus.DocumentStatus;
				this.ScannerHardwareStatus = scannerStatus.HardwareStatus;
				this.ScannerButtonStatus = scannerStatus.ButtonStatus;
				this.ScanServiceConnectionStatus = ConnectionState.Connected;
				this.ScannerInformation.FirmwareVersion = scannerStatus.FirmwareVersion;
				this.ScannerInformation.SerialNumber = scannerStatus.SerialNumber;
			}
			else
			{
				this.ScannerDocumentStatus = LantavoScannerDocumentState.None;
				this.ScannerHardwareStatus = LantavoScannerHardwareState.None;
				this.ScannerButtonStatus = LantavoScannerButtonState.None;
				this.ScanServiceConnectionStatus = ConnectionState.Disconnected;
				this.ScannerInformation.FirmwareVersion = String.Empty;
				this.ScannerInformation.SerialNumber = String.Empty;
			}

			// Built even from a null status; the setter suppresses the event when nothing changed.
			this.ScannerStateInfo = new LantavoScannerStateInfo(scannerStatus);

			return LantavoTaskExtensions.CreateCompletedTask(scannerStatus != null);
		}

		protected void DoSetActiveScanner()
		{
			this.ScannerInformation.DisplayName = this._scannerController.ActiveScanner?.DisplayName;
			LantavoScanCommonPortable.LantavoScannerInfoNG scannerInfo = null;

			if (this._scannerController.ActiveScanner != null)
				scannerInfo = this._scannerController.ActiveScanner.DeepCloneByXml<LantavoScanCommonPortable.LantavoScannerInfoNG>();

			this.ExecuteServiceProxyCall(() => { return this.ScanService.SetActiveScanner(scannerInfo); });
		}
	}
}
