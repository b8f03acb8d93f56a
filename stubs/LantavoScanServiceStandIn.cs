/*
 * Stand-in for the scan server and the scanner it drives, which are not rebuilt here. It answers
 * from what it was given: a scan runs for a number of polls that grows with the requested length,
 * and its preview follows the requested size. Each call writes one line to the console and to
 * Calls.
 */
using De.Lantavo.Client.Common.ServiceProxies;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace De.Lantavo.Stubs
{
	public class LantavoScanServiceStandIn : ILantavoScanService
	{
		private readonly String _firmwareVersion;
		private readonly String _serialNumber;
		private LantavoDocumentFormatType _paperSystem;
		private LantavoScanRequest _scan;
		private Int32 _stripePolls;

		public ConcurrentQueue<String> Calls { get; } = new ConcurrentQueue<String>();
		public LantavoScannerInfoNG ActiveScanner { get; private set; }
		public LantavoScanRequest LastRequest { get; private set; }

		public LantavoScanServiceStandIn(String firmwareVersion, String serialNumber)
		{
			this._firmwareVersion = firmwareVersion;
			this._serialNumber = serialNumber;
		}

		private void Log(String line)
		{
			this.Calls.Enqueue(line);
			Console.WriteLine("[scan service] " + line);
		}

		public LantavoScannerStatus RetrieveScannerStatus()
		{
			this.Log("RetrieveScannerStatus");
			return new LantavoScannerStatus { HardwareStatus = LantavoScannerHardwareState.Ready, DocumentStatus = LantavoScannerDocumentState.Empty, ButtonStatus = LantavoScannerButtonState.Released, FirmwareVersion = this._firmwareVersion, SerialNumber = this._serialNumber };
		}

		public Boolean SetActiveScanner(LantavoScannerInfoNG scannerInfo)
		{
			this.Log("SetActiveScanner " + (scannerInfo?.DisplayName ?? "(none)"));
			this.ActiveScanner = scannerInfo;
			return true;
		}

		public LantavoScannerInformation RetrieveScannerInformation()
		{
			this.Log("RetrieveScannerInformation");
			return new LantavoScannerInformation { DisplayName = this.ActiveScanner?.DisplayName, FirmwareVersion = this._firmwareVersion, SerialNumber = this._serialNumber };
		}

		public void SetPaperSystem(LantavoDocumentFormatType documentFormatType)
		{
			this.Log("SetPaperSystem " + documentFormatType);
			this._paperSystem = documentFormatType;
		}

		/// <summary>
		/// Accepts a request with positive width, height and resolution; the scan then delivers
		/// stripe data for two polls plus one per started meter of length.
		/// </summary>
		public Task<Boolean> SetScanRequest(LantavoScanRequest scanRequest)
		{
			this.LastRequest = scanRequest;
			Boolean accepted = scanRequest.ScanSize.Width > 0 && scanRequest.ScanSize.Height > 0 && scanRequest.OutputResolution > 0;
			this.Log(String.Format("SetScanRequest {0} x {1} mm, {2}, {3} dpi, {4}, {5}: {6}", scanRequest.ScanSize.Width, scanRequest.ScanSize.Height, scanRequest.ColorMode, scanRequest.OutputResolution, scanRequest.ScannerSpecific.KipScanOriginalType, this._paperSystem, accepted ? "accepted" : "refused"));

			if (accepted)
			{
				this._scan = scanRequest;
				this._stripePolls = 2 + (Int32)Math.Ceiling(scanRequest.ScanSize.Height / 1000);
			}

			return Task.FromResult(accepted);
		}

		public LantavoScanState RetrieveState()
		{
			LantavoScanState state = this._stripePolls > 0 ? LantavoScanState.Stripe : LantavoScanState.Idle;
			if (this._stripePolls > 0) this._stripePolls--;
			this.Log("RetrieveState " + state);
			return state;
		}

		public Exception RetrieveStateException()
		{
			this.Log("RetrieveStateException");
			return null;
		}

		/// <summary>
		/// PreviewPixelWidth pixels wide with the request's aspect ratio; the resolution in pixels
		/// per inch follows from the requested width.
		/// </summary>
		public LantavoPreviewInfoResponse RetrievePreviewInfo()
		{
			this.Log("RetrievePreviewInfo");
			return this.Preview();
		}

		private LantavoPreviewInfoResponse Preview()
		{
			if (this._scan == null) return null;
			Int32 width = this._scan.PreviewPixelWidth;
			return new LantavoPreviewInfoResponse { PixelWidth = width, PixelHeight = (Int32)Math.Round(width * this._scan.ScanSize.Height / this._scan.ScanSize.Width), Resolution = width / (this._scan.ScanSize.Width / 25.4) };
		}

		public Stream RetrievePreviewStream()
		{
			this.Log("RetrievePreviewStream");
			LantavoPreviewInfoResponse info = this.Preview();
			return new MemoryStream(new Byte[info.PixelWidth * info.PixelHeight]);
		}

		public LantavoScanResult RetrieveScanResult()
		{
			Boolean successful = this._scan != null && this._stripePolls == 0;
			this.Log("RetrieveScanResult " + (successful ? "successful" : "failed"));
			return new LantavoScanResult { ScanSuccessful = successful };
		}

		public void CloseScan()
		{
			this.Log("CloseScan");
			this._scan = null;
			this._stripePolls = 0;
		}

		public void ResetScanner()
		{
			this.Log("ResetScanner");
			this.CloseScan();
		}

		public void LightNormalization()
		{
			this.Log("LightNormalization");
		}

		public Boolean SetWidthDetection(LantavoCutMode scanMode)
		{
			this.Log("SetWidthDetection " + scanMode);
			return true;
		}
	}
}
