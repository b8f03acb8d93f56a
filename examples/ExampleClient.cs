/*
 * The parts a client app hands to the scan controller: a derived controller with ScanService set,
 * a scanner controller and a preview update manager.
 */
using De.Lantavo.Client.Common.Controllers;
using De.Lantavo.Client.Common.ServiceProxies;
using De.Lantavo.Common.Model;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.ComponentModel;
using System.IO;

namespace De.Lantavo.Example
{
	/// <summary>
	/// Joins the two client parts to the base controller and supplies the scan service, which the
	/// base constructor does not take.
	/// </summary>
	public class ExampleScanController : LantavoScanControllerBase
	{
		public ExampleScanController(ILantavoScanService scanService, ILantavoScanPreviewUpdateManager scanPreviewUpdateManager, ILantavoScannerController scannerController) : base(scanPreviewUpdateManager, scannerController)
		{
			// C# runs the base constructor before this body, so the service is assigned only after
			// the base part has been built.
			this.ScanService = scanService;
		}
	}

	/// <summary>
	/// Records what the scan controller pushes to it and writes each push to the console; only the
	/// ActiveScanner setter raises PropertyChanged.
	/// </summary>
	public class ExampleScannerController : ILantavoScannerController
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private LantavoScannerInfoNG _activeScanner;
		public LantavoScannerInfoNG ActiveScanner
		{
			get { return this._activeScanner; }
			set
			{
				this._activeScanner = value;
				// Raised on every set, also when the same scanner or null is set again.
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ActiveScanner)));
			}
		}

		/// <summary>
		/// Starts as an all-zero counter and is replaced, not added to, by SetScanCounter; in the
		/// tests Count reaches 2 after two scans, so each object passed carries running totals.
		/// </summary>
		public LantavoScanCounter ScanCounter { get; private set; } = new LantavoScanCounter();
		public String FirmwareVersion { get; private set; }
		public String SerialNumber { get; private set; }

		public void SetScannerFirmware(String firmwareVersion)
		{
			this.FirmwareVersion = firmwareVersion;
			Console.WriteLine("Scanner controller: firmware \"{0}\"", firmwareVersion);
		}

		public void SetScannerSerialNumber(String serialNumber)
		{
			this.SerialNumber = serialNumber;
			Console.WriteLine("Scanner controller: serial number \"{0}\"", serialNumber);
		}

		public void SetScanCounter(LantavoScanCounter scanCounter)
		{
			this.ScanCounter = scanCounter;
			Console.WriteLine("Scanner controller: counters {0} scans ({1} color, {2} mono), run length {3:0.#} mm, color area {4:0.#} mm², mono area {5:0.#} mm²", scanCounter.Count, scanCounter.ColorCount, scanCounter.MonoCount, scanCounter.RunLength, scanCounter.ColorArea, scanCounter.MonoArea);
		}
	}

	/// <summary>
	/// Counts resets and, for a preview, only reads the stream and computes the page size in
	/// millimeters.
	/// </summary>
	public class ExamplePreviewUpdateManager : ILantavoScanPreviewUpdateManager
	{
		public Int32 Resets { get; private set; }

		public void Reset()
		{
			this.Resets++;
			Console.WriteLine("Preview: reset");
		}

		/// <summary>
		/// Reads the preview's pixels and turns its pixel size and resolution into millimeters.
		/// </summary>
		public LantavoMillimeterSizePlain ConvertStreamToImage(Stream previewStream, LantavoPreviewInfoResponse previewInfo)
		{
			// Reads the stream to its end without keeping the bytes.
			previewStream.CopyTo(Stream.Null);
			// Length is the whole stream's size; LantavoScanServiceStandIn returns one byte per
			// pixel, so 500 × 750 pixels give 375000.
			Int64 pixels = previewStream.Length;
			// Resolution is pixels per inch, so pixels / resolution gives inches and × 25.4 gives
			// millimeters: 500 px at 12.7 dpi is 39.37 in, or 1000 mm. PixelWidth is an integer
			// but Resolution a Double, so the division is not truncated.
			LantavoMillimeterSizePlain size = new LantavoMillimeterSizePlain { Width = previewInfo.PixelWidth / previewInfo.Resolution * 25.4, Height = previewInfo.PixelHeight / previewInfo.Resolution * 25.4 };
			Console.WriteLine("Preview: {0} x {1} px, {2} bytes read, {3:0.#} dpi = {4:0.#} x {5:0.#} mm", previewInfo.PixelWidth, previewInfo.PixelHeight, pixels, previewInfo.Resolution, size.Width, size.Height);
			return size;
		}
	}
}
