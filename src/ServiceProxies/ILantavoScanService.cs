/*
 * The calls the client makes to the scan service, which drives the scanner.
 */
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.IO;
using System.Threading.Tasks;

namespace De.Lantavo.Client.Common.ServiceProxies
{
	public interface ILantavoScanService
	{
		void SetPaperSystem(LantavoDocumentFormatType documentFormatType);
		/// <summary>
		/// True when the scanner accepts the request and starts scanning.
		/// </summary>
		Task<Boolean> SetScanRequest(LantavoScanRequest scanRequest);
		LantavoScanState RetrieveState();
		Exception RetrieveStateException();
		LantavoPreviewInfoResponse RetrievePreviewInfo();
		Stream RetrievePreviewStream();
		LantavoScanResult RetrieveScanResult();
		void CloseScan();
		void ResetScanner();
		void LightNormalization();
		LantavoScannerStatus RetrieveScannerStatus();
		LantavoScannerInformation RetrieveScannerInformation();
		Boolean SetWidthDetection(LantavoCutMode scanMode);
		Boolean SetActiveScanner(LantavoScannerInfoNG scannerInfo);
	}
}
