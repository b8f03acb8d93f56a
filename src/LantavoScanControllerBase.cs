/*
 * Holds the controller's observable scanner state and connects its change notifications. Each
 * status setter raises PropertyChanged only when the value really changes, and
 * This_PropertyChanged reacts to those transitions. A switch to Connected pushes the active
 * scanner to the scan service, and a switch of hardware status to Ready merges freshly retrieved
 * scanner information. Firmware and serial number changes are forwarded to the scanner controller,
 * and an active scanner change on that controller is also pushed to the service. The constructor
 * starts a timer that runs UpdateScannerStatusAsync, which feeds these properties.
 */
using De.Lantavo.Client.Common.ServiceProxies;
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using LantavoNewScannerPortable;

using System;
using System.ComponentModel;
using System.Globalization;

namespace De.Lantavo.Client.Common.Controllers
{
	public partial class LantavoScanControllerBase : LantavoControllerBase, ILantavoScanController
	{
		private readonly ILantavoScannerController _scannerController;
		private readonly ILantavoScanPreviewUpdateManager _scanPreviewUpdateManager;
		private readonly LantavoTimer _timerUpdateScannerStatus;
		/// <summary>
		/// Size of the latest preview image, written during preview transfer and read when the scan
		/// counters are updated.
		/// </summary>
		private LantavoMillimeterSizePlain _latestScanSize;

		/// <summary>
		/// Set by derived controllers; the status poll skips the service call while it is null.
		/// </summary>
		protected ILantavoScanService ScanService { get; set; }

		public const String ScanServiceConnectionStatusPropertyName = "ScanServiceConnectionStatus";
		private ConnectionState _scanServiceConnectionStatus;
		public ConnectionState ScanServiceConnectionStatus
		{
			get { return this._scanServiceConnectionStatus; }
			protected set
			{
				if (this._scanServiceConnectionStatus == value) return;
				this._scanServiceConnectionStatus = value;
				this.OnPropertyChanged(ScanServiceConnectionStatusPropertyName);
			}
		}

		public const String ScanInProgressPropertyName = "ScanInProgress";
		private Boolean _scanInProgress;
		/// <summary>
		/// True from the moment a scan request is accepted until the finally block of
		/// StartScanAsync.
		/// </summary>
		public Boolean ScanInProgress
		{
			get { return this._scanInProgress; }
			private set
			{
				if (this._scanInProgress == value) return;
				this._scanInProgress = value;
				this.OnPropertyChanged(ScanInProgressPropertyName);
			}
		}

		public LantavoScannerInformation ScannerInformation { get; } = new LantavoScannerInformation();

		public const String ScannerHardwareStatusPropertyName = "ScannerHardwareStatus";
		private LantavoScannerHardwareState _scannerHardwareStatus;
		public LantavoScannerHardwareState ScannerHardwareStatus
		{
			get { return this._scannerHardwareStatus; }
			private set
			{
				if (this._scannerHardwareStatus == value) return;
				this._scannerHardwareStatus = value;
				this.OnPropertyChanged(ScannerHardwareStatusPropertyName);
			}
		}

		public const String ScannerDocumentStatusPropertyName = "ScannerDocumentStatus";
		private LantavoScannerDocumentState _scannerDocumentStatus;
		public LantavoScannerDocumentState ScannerDocumentStatus
		{
			get { return this._scannerDocumentStatus; }
			private set
			{
				if (this._scannerDocumentStatus == value) return;
				this._scannerDocumentStatus = value;
				this.OnPropertyChanged(ScannerDocumentStatusPropertyName);
			}
		}

		public const String ScannerButtonStatusPropertyName = "ScannerButtonStatus";
		private LantavoScannerButtonState _scannerButtonStatus;
		public LantavoScannerButtonState ScannerButtonStatus
		{
			get { return this._scannerButtonStatus; }
			private set
			{
				if (this._scannerButtonStatus == value) return;
				this._scannerButtonStatus = value;
				this.OnPropertyChanged(ScannerButtonStatusPropertyName);
			}
		}

		public const String ScannerStateInfoPropertyName = "ScannerStateInfo";
		private LantavoScannerStateInfo _scannerStateInfo = new LantavoScannerStateInfo();
		public LantavoScannerStateInfo ScannerStateInfo
		{
			get { return this._scannerStateInfo; }
			private set
			{
				// No event is raised when the new info is value-equal to the current one, or when
				// both are null. A non-null value replacing a null one is always stored. This
				// matters because every status poll builds a new instance.
				if (this._scannerStateInfo != null && this._scannerStateInfo.ValueEquals(value) || this._scannerStateInfo == null && value == null) return;
				this._scannerStateInfo = value;
				this.OnPropertyChanged(ScannerStateInfoPropertyName);
			}
		}

		/// <summary>
		/// Both dependencies are required. The status fields are set directly rather than through
		/// their setters, so no change events fire during construction. Handlers are attached
		/// before the timer starts, so reactions to connection and hardware changes are in place
		/// before the first poll.
		/// </summary>
		public LantavoScanControllerBase(ILantavoScanPreviewUpdateManager scanPreviewUpdateManager, ILantavoScannerController scannerController) : base(true)
		{
			this._scanPreviewUpdateManager = scanPreviewUpdateManager ?? throw new ArgumentNullException(nameof(scanPreviewUpdateManager));

			this._scannerController = scannerController ?? throw new ArgumentNullException(nameof(scannerController));

			this._scanServiceConnectionStatus = ConnectionState.None;
			this._scannerHardwareStatus = LantavoScannerHardwareState.None;
			this._scannerDocumentStatus = LantavoScannerDocumentState.None;
			this._scannerButtonStatus = LantavoScannerButtonState.None;
			this._scanInProgress = false;

			this.ScannerInformation.PropertyChanged += this.ScannerInformation_PropertyChanged;
			this._scannerController.PropertyChanged += this.ScannerController_PropertyChanged;

			this.PropertyChanged += this.This_PropertyChanged;

			this._timerUpdateScannerStatus = new LantavoTimer("UpdateScannerStatus" + this.GetHashCode().ToString(CultureInfo.InvariantCulture), 0, 1000, true, this.UpdateScannerStatusAsync);
			this._timerUpdateScannerStatus.Start();
		}

		/// <summary>
		/// Keeps the scanner controller's firmware version and serial number in step with
		/// ScannerInformation; other property names are ignored, and exceptions are traced rather
		/// than thrown back to the event source.
		/// </summary>
		private void ScannerInformation_PropertyChanged(Object sender, PropertyChangedEventArgs e)
		{
			try
			{
				switch (e.PropertyName)
				{
					case (nameof(ScannerInformation.FirmwareVersion)):
					{
						this._scannerController.SetScannerFirmware(this.ScannerInformation.FirmwareVersion);

						LantavoTracer.TraceInfo("Firmware version changed to \"{0}\".", this.ScannerInformation.FirmwareVersion);

						break;
					}
					case (nameof(ScannerInformation.SerialNumber)):
					{
						this._scannerController.SetScannerSerialNumber(this.ScannerInformation.SerialNumber);

						LantavoTracer.TraceInfo("Serial number changed to \"{0}\".", this.ScannerInformation.SerialNumber);

						break;
					}
				}
			}
			catch (Exception ex)
			{
				LantavoTracer.TraceException(ex);
			}
		}

		/// <summary>
		/// Runs for this controller's own notifications, so it fires only on real transitions of
		/// these statuses, usually from inside the status poll.
		/// </summary>
		private void This_PropertyChanged(Object sender, PropertyChangedEventArgs e)
		{
			try
			{
				switch (e.PropertyName)
				{
					case (ScanServiceConnectionStatusPropertyName):
					{
						if (this.ScanServiceConnectionStatus == ConnectionState.Connected)
						{
							this.DoSetActiveScanner();

							LantavoTracer.TraceInfo("DoSetActiveScanner called successfully (from scan-controller).");
						}

						break;
					}
					case (ScannerHardwareStatusPropertyName):
					{
						if (this.ScannerHardwareStatus == LantavoScannerHardwareState.Ready)
						{
							// RetrieveScannerInformation runs synchronously on the thread that
							// raised the change.
							this.ScannerInformation.Merge(this.RetrieveScannerInformation());
						}

						break;
					}
				}
			}
			catch (Exception ex)
			{
				LantavoTracer.TraceException(ex);
			}
		}

		private void ScannerController_PropertyChanged(Object sender, PropertyChangedEventArgs e)
		{
			try
			{
				switch (e.PropertyName)
				{
					case (nameof(ILantavoScannerController.ActiveScanner)):
					{
						this.DoSetActiveScanner();

						LantavoTracer.TraceInfo("DoSetActiveScanner called successfully (from scanner-controller).");

						break;
					}
				}
			}
			catch (Exception ex)
			{
				LantavoTracer.TraceException(ex);
			}
		}

		/// <summary>
		/// Also used by the hardware-Ready reaction to refresh ScannerInformation.
		/// </summary>
		public LantavoScannerInformation RetrieveScannerInformation()
		{
			return this.ExecuteServiceProxyCall(this.ScanService.RetrieveScannerInformation);
		}
	}
}
