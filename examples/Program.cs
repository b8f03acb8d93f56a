/*
 * Plays the client app against the stand-in scan service:
 * dotnet run --project examples -- <width mm> <height mm> <color mode> <resolution dpi> <resolution factor>
 */
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Example;
using De.Lantavo.Scanner;
using De.Lantavo.Stubs;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

// Sends Trace output to the console as well, next to the Console lines of the example parts.
Trace.Listeners.Add(new ConsoleTraceListener());

LantavoScanSetting scanSetting = new LantavoScanSetting();
// Invariant culture makes "297.5" parse the same under every system locale; all five arguments are
// required.
scanSetting.ScanSize.Width = Double.Parse(args[0], CultureInfo.InvariantCulture);
scanSetting.ScanSize.Height = Double.Parse(args[1], CultureInfo.InvariantCulture);
// Enum.Parse with one string argument matches case-sensitively, so the mode must be written as in
// LantavoColorMode, for example Full or Grayscale.
scanSetting.ColorMode = Enum.Parse<LantavoColorMode>(args[2]);
scanSetting.OutputResolution = Double.Parse(args[3], CultureInfo.InvariantCulture);
// Handed to each StartScanAsync; per the tests, the output resolution is multiplied by it and
// capped at the active scanner's physical resolution.
Double resolutionFactor = Double.Parse(args[4], CultureInfo.InvariantCulture);

ExampleScannerController scannerController = new ExampleScannerController();
ExamplePreviewUpdateManager previewUpdateManager = new ExamplePreviewUpdateManager();
// The firmware version and serial number given here come back through the service's status and
// information calls.
ExampleScanController scanController = new ExampleScanController(new LantavoScanServiceStandIn("1.2.3", "SN-0001"), previewUpdateManager, scannerController);
// Looks the raised name up as a property of the controller by reflection and prints its current
// value.
scanController.PropertyChanged += (sender, e) => Console.WriteLine("Controller: {0} = {1}", e.PropertyName, scanController.GetType().GetProperty(e.PropertyName).GetValue(scanController));

// Waits at most 100 × 100 ms = 10 s for a connected service and a ready scanner, then goes on
// either way.
for (Int32 i = 0; i < 100 && (scanController.ScanServiceConnectionStatus != ConnectionState.Connected || scanController.ScannerHardwareStatus != LantavoScannerHardwareState.Ready); i++)
	Thread.Sleep(100);
Console.WriteLine("Controller: {0}, scanner {1}", scanController.ScanServiceConnectionStatus, scanController.ScannerHardwareStatus);

// Physical resolution 600 dpi: with 300 dpi and factor 2.5 the tests' rule gives 750, capped to
// 600.
scannerController.ActiveScanner = new LantavoScannerInfoNG { DisplayName = "Wide format scanner", Resolution = new LantavoScannerResolution { PhysicalResolution = new LantavoResolution { X = 600 } } };
// Gives the controller time to pass the scanner on to the service before its information is
// printed.
Thread.Sleep(300);
Console.WriteLine("Scanner information: {0}, firmware {1}, serial number {2}", scanController.ScannerInformation.DisplayName, scanController.ScannerInformation.FirmwareVersion, scanController.ScannerInformation.SerialNumber);

for (Int32 scan = 1; scan <= 2; scan++)
{
	// With LantavoScanServiceStandIn a 1500 mm long scan runs 2 + ⌈1500 / 1000⌉ = 4 stripe polls
	// before it ends.
	LantavoScanResult result = await scanController.StartScanAsync(scanSetting, false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, resolutionFactor);
	// The counter printed is the one the controller last set on the scanner controller.
	Console.WriteLine("Scan {0}: {1}, counters {2} scans, run length {3:0.#} mm", scan, result.ScanSuccessful ? "successful" : "failed", scannerController.ScanCounter.Count, scannerController.ScanCounter.RunLength);
}

scanController.UpdateWidthDetection(LantavoCutMode.CutContinous);
scanController.LightNormalization();
scanController.ResetScanner();
scanController.Dispose();
Console.WriteLine("Controller disposed");
