/*
 * The scan controller's public jobs, and the two parts a client app hands in to it.
 */
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace De.Lantavo.Client.Common.Controllers
{
	/// <summary>
	/// The jobs the client app uses: status properties it can follow through PropertyChanged, the
	/// scan itself and the scanner maintenance calls.
	/// </summary>
	public interface ILantavoScanController : INotifyPropertyChanged, IDisposable
	{
		ConnectionState ScanServiceConnectionStatus { get; }
		Boolean ScanInProgress { get; }
		LantavoScannerInformation ScannerInformation { get; }
		LantavoScannerHardwareState ScannerHardwareStatus { get; }
		LantavoScannerDocumentState ScannerDocumentStatus { get; }
		LantavoScannerButtonState ScannerButtonStatus { get; }
		LantavoScannerStateInfo ScannerStateInfo { get; }
		LantavoScannerInformation RetrieveScannerInformation();
		/// <summary>
		/// In the tests a null scanSetting ends in ArgumentNullException, and a refused request
		/// yields an unsuccessful result rather than an exception.
		/// </summary>
		Task<LantavoScanResult> StartScanAsync(LantavoScanSetting scanSetting, Boolean isPreviewScan, LantavoDocumentFormatType documentFormatType, LantavoScanSpeed scanSpeed, Double resolutionFactor);
		void ResetScanner();
		void LightNormalization();
		void UpdateWidthDetection(LantavoCutMode scanMode);
		void StopScanService();
		void StartScanService();
	}

	/// <summary>
	/// The scan controller reads ActiveScanner; the three setters are how it pushes values that the
	/// service reports.
	/// </summary>
	public interface ILantavoScannerController : INotifyPropertyChanged
	{
		/// <summary>
		/// In the tests a PropertyChanged for this property is how a new scanner reaches the
		/// service.
		/// </summary>
		LantavoScannerInfoNG ActiveScanner { get; }
		LantavoScanCounter ScanCounter { get; }
		void SetScannerFirmware(String firmwareVersion);
		void SetScannerSerialNumber(String serialNumber);
		void SetScanCounter(LantavoScanCounter scanCounter);
	}

	/// <summary>
	/// Its two arguments have the types returned by the scan service's RetrievePreviewStream and
	/// RetrievePreviewInfo.
	/// </summary>
	public interface ILantavoScanPreviewUpdateManager
	{
		void Reset();
		/// <summary>
		/// Builds the preview image from the stream and returns its size in millimeters.
		/// </summary>
		LantavoMillimeterSizePlain ConvertStreamToImage(Stream previewStream, LantavoPreviewInfoResponse previewInfo);
	}
}
