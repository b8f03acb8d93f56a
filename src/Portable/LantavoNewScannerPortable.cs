/*
 * What the client sends to and reads from the scan service for one scan.
 */
using De.Lantavo.Common.Model;
using KIP.BoundaryContracts.GraphicEngines;
using KIP.BoundaryContracts.Presets;
using System;

namespace LantavoNewScannerPortable
{
	/// <summary>
	/// In the tests Stripe means scan data is still coming, Idle that the scan has ended and
	/// Exception that it failed.
	/// </summary>
	public enum LantavoScanState { Idle, Busy, Stripe, Stripes, Exception }

	/// <summary>
	/// Filled, per the tests, from the monochrome settings or from the quality preset.
	/// </summary>
	public class LantavoScannerSpecific
	{
		public Boolean Despeckle { get; set; }
		public KipScanOriginalType KipScanOriginalType { get; set; }
		public Boolean AutomaticThresholdMode { get; set; }
		public Int32 Brightness { get; set; }
		public Int32 Contrast { get; set; }
		public Boolean RemoveBackground { get; set; }
		public Int32 Sharpness { get; set; }
		public Int32 Threshold { get; set; }
	}

	/// <summary>
	/// The three nested objects are get-only and created with the request, so they are filled in
	/// place, never replaced.
	/// </summary>
	public class LantavoScanRequest
	{
		public LantavoMillimeterSizePlain ScanSize { get; } = new LantavoMillimeterSizePlain();
		public LantavoMargins Margins { get; } = new LantavoMargins();
		public LantavoScannerSpecific ScannerSpecific { get; } = new LantavoScannerSpecific();
		public Boolean DoAutomaticHeight { get; set; }
		public Boolean DoAutomaticWidth { get; set; }
		public Boolean DoEnsureScanLength { get; set; }
		public ColorMode ColorMode { get; set; }
		public Double OutputResolution { get; set; }
		/// <summary>
		/// Starts at 1, not 0.
		/// </summary>
		public Double ScanScalingFactor { get; set; } = 1;
		public Double PostScalingFactor { get; set; }
		public Boolean DoDeskew { get; set; }
		public Boolean DoHorizontalMirroring { get; set; }
		public Boolean DoInvert { get; set; }
		public String TopLabel { get; set; }
		/// <summary>
		/// LantavoScanServiceStandIn builds its preview this many pixels wide.
		/// </summary>
		public Int32 PreviewPixelWidth { get; set; }
		public LantavoScanSpeed ScanSpeed { get; set; }
	}

	/// <summary>
	/// Width in mm = PixelWidth / Resolution × 25.4, the step ConvertStreamToImage takes: 500 px at
	/// 12.7 ppi is 1000 mm.
	/// </summary>
	public class LantavoPreviewInfoResponse
	{
		public Int32 PixelWidth { get; set; }
		public Int32 PixelHeight { get; set; }
		/// <summary>
		/// Pixels per inch.
		/// </summary>
		public Double Resolution { get; set; }
	}

	public class LantavoScanResult
	{
		public Boolean ScanSuccessful { get; set; }
	}
}

namespace LantavoScanCommonPortable
{
	/// <summary>
	/// Dots per inch; per the tests an X of 1200 lets 300 dpi × 2.5 = 750 through uncapped.
	/// </summary>
	public class LantavoResolution
	{
		public Double X { get; set; }
	}

	public class LantavoScannerResolution
	{
		public LantavoResolution PhysicalResolution { get; set; }
	}

	/// <summary>
	/// What the scanner controller exposes as ActiveScanner; the tests expect the service to
	/// receive an equal but separate object.
	/// </summary>
	public class LantavoScannerInfoNG
	{
		public String DisplayName { get; set; }
		public LantavoScannerResolution Resolution { get; set; }
	}
}
