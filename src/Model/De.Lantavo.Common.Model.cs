/*
 * Scan settings, sizes, counters and scanner information of the client.
 */
using System;
using System.ComponentModel;

namespace De.Lantavo.Common.Model
{
	/// <summary>
	/// Same names in the same order as the boundary contracts' ColorMode, to which requests are
	/// mapped by name in the tests; there Grayscale counts as mono and Full as color.
	/// </summary>
	public enum LantavoColorMode { BlackWhite, Grayscale, Monochrome, SingleColor, Full }

	/// <summary>
	/// CutStandard is the default; per the tests, only CutContinous turns DoEnsureScanLength off in
	/// the request.
	/// </summary>
	public enum LantavoCutMode { CutStandard, CutContinous }

	public enum LantavoMirroring { None, Horizontal }

	/// <summary>
	/// Automatic reaches the request as Text when it comes from the quality preset, but stays
	/// Automatic when it comes from the monochrome settings.
	/// </summary>
	public enum LantavoKipScanOriginalType { Automatic, Line, Photo, Text }

	public enum LantavoDocumentFormatType { Iso, Ansi }

	public enum LantavoScanSpeed { Normal, Fast }

	/// <summary>
	/// Width and height in millimeters.
	/// </summary>
	public class LantavoMillimeterSizePlain
	{
		public Double Width { get; set; }
		public Double Height { get; set; }
	}

	public class LantavoMargins
	{
		public Double Left { get; set; }
		public Double Right { get; set; }
		public Double Top { get; set; }
		public Double Bottom { get; set; }
	}

	public class LantavoScannerSetting
	{
		public LantavoKipScanOriginalType KipScanOriginalType { get; set; }
	}

	public class LantavoScannerSettingMonochrome : LantavoScannerSetting
	{
		public Boolean AutomaticThresholdMode { get; set; }
		public Int32 Brightness { get; set; }
		public Int32 Contrast { get; set; }
		public Boolean Despeckle { get; set; }
		public Boolean RemoveBackground { get; set; }
		public Int32 Sharpness { get; set; }
		public Int32 Threshold { get; set; }
	}

	public class LantavoScanQualityPreset
	{
		public LantavoScannerSetting ScannerSetting { get; set; }
	}

	/// <summary>
	/// ScanSize, Margins and ScannerSettingMonochrome start non-null so callers can set their
	/// members directly, as Program does with ScanSize; ScanQualityPreset starts null.
	/// </summary>
	public class LantavoScanSetting
	{
		/// <summary>
		/// Height is the scan length: in the tests a 1000 × 1500 mm scan adds 1500 to RunLength and
		/// 1500000 mm² to an area counter.
		/// </summary>
		public LantavoMillimeterSizePlain ScanSize { get; set; } = new LantavoMillimeterSizePlain();
		public Boolean AutomaticHeight { get; set; }
		public Boolean AutomaticWidth { get; set; }
		public LantavoCutMode ScanMode { get; set; }
		public LantavoColorMode ColorMode { get; set; }
		public Double OutputResolution { get; set; }
		public Boolean DoDeskew { get; set; }
		public LantavoMirroring Mirroring { get; set; }
		public Boolean DoInvert { get; set; }
		public Boolean DoDespeckle { get; set; }
		public LantavoMargins Margins { get; set; } = new LantavoMargins();
		public String TopLabel { get; set; }
		public LantavoScanQualityPreset ScanQualityPreset { get; set; }
		/// <summary>
		/// For a Monochrome scan the tests expect these values in the request, not the preset's
		/// original type or DoDespeckle.
		/// </summary>
		public LantavoScannerSettingMonochrome ScannerSettingMonochrome { get; set; } = new LantavoScannerSettingMonochrome();
	}

	/// <summary>
	/// Totals over scans: RunLength in mm and areas in mm², as ExampleScannerController prints
	/// them.
	/// </summary>
	public class LantavoScanCounter
	{
		public Double RunLength { get; set; }
		public Double ColorArea { get; set; }
		public Int32 ColorCount { get; set; }
		public Double MonoArea { get; set; }
		public Int32 MonoCount { get; set; }
		public Int32 Count { get; set; }

		/// <summary>
		/// Adds the other counter's values; null adds nothing.
		/// </summary>
		public void Merge(LantavoScanCounter other)
		{
			if (other == null) return;
			// Example: 1500 mm merged into 1500 mm gives 3000 mm; the Int32 counts wrap on
			// overflow in the default unchecked context.
			this.RunLength += other.RunLength;
			this.ColorArea += other.ColorArea;
			this.ColorCount += other.ColorCount;
			this.MonoArea += other.MonoArea;
			this.MonoCount += other.MonoCount;
			this.Count += other.Count;
		}
	}

	/// <summary>
	/// Raises PropertyChanged for a property only when its value actually changes.
	/// </summary>
	public class LantavoScannerInformation : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private String _firmwareVersion;
		public String FirmwareVersion
		{
			get { return this._firmwareVersion; }
			set { this.Set(ref this._firmwareVersion, value, nameof(this.FirmwareVersion)); }
		}

		private String _serialNumber;
		public String SerialNumber
		{
			get { return this._serialNumber; }
			set { this.Set(ref this._serialNumber, value, nameof(this.SerialNumber)); }
		}

		private String _displayName;
		public String DisplayName
		{
			get { return this._displayName; }
			set { this.Set(ref this._displayName, value, nameof(this.DisplayName)); }
		}

		private void Set(ref String field, String value, String propertyName)
		{
			// String == compares contents, so setting an equal string raises nothing; null equals
			// only null.
			if (field == value) return;
			field = value;
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Takes each value that the other information holds; null values and a null other leave
		/// the current ones.
		/// </summary>
		public void Merge(LantavoScannerInformation other)
		{
			if (other == null) return;
			// ?? keeps the current value only for null: an empty string does replace it, so a
			// serial number of String.Empty can be merged in.
			this.FirmwareVersion = other.FirmwareVersion ?? this.FirmwareVersion;
			this.SerialNumber = other.SerialNumber ?? this.SerialNumber;
			this.DisplayName = other.DisplayName ?? this.DisplayName;
		}
	}
}
