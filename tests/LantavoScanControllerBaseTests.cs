/*
 * Drives LantavoScanControllerBase as the example client app joins it, against the stand-in scan
 * service; FakeScanService replaces single calls only where the stand-in cannot produce the case.
 */
using De.Lantavo.Client.Common.ServiceProxies;
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Example;
using De.Lantavo.Scanner;
using De.Lantavo.Stubs;
using KIP.BoundaryContracts.GraphicEngines;
using KIP.BoundaryContracts.Presets;
using LantavoNewScannerPortable;
using LantavoScanCommonPortable;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace De.Lantavo.Client.Common.Tests
{
	/// <summary>
	/// Acts as ILantavoScanService through DispatchProxy: a call whose method name has an entry in
	/// Overrides gets that answer, any other goes on to StandIn.
	/// </summary>
	public class FakeScanService : DispatchProxy
	{
		public LantavoScanServiceStandIn StandIn { get; set; }
		/// <summary>
		/// Keyed by method name only and answered without the arguments; tests change entries while
		/// the controller keeps calling, hence the concurrent dictionary.
		/// </summary>
		public ConcurrentDictionary<String, Func<Object>> Overrides { get; } = new ConcurrentDictionary<String, Func<Object>>();

		protected override Object Invoke(MethodInfo targetMethod, Object[] args)
		{
			// MethodInfo.Invoke wraps an exception from StandIn in TargetInvocationException,
			// whereas an override that throws does so directly.
			return this.Overrides.TryGetValue(targetMethod.Name, out Func<Object> answer) ? answer() : targetMethod.Invoke(this.StandIn, args);
		}
	}

	public class LantavoScanControllerBaseTests : IDisposable
	{
		private readonly LantavoScanServiceStandIn _standIn = new LantavoScanServiceStandIn("1.2.3", "SN-0001");
		private readonly ExampleScannerController _scannerController = new ExampleScannerController();
		private readonly ExamplePreviewUpdateManager _previewUpdateManager = new ExamplePreviewUpdateManager();
		private FakeScanService _fake;
		private ExampleScanController _controller;

		/// <summary>
		/// Builds a controller on LantavoScanServiceStandIn or, with withFake, on a proxy
		/// forwarding to it, with the overrides set before construction so even the controller's
		/// first calls see them; keeps the controller for Dispose.
		/// </summary>
		private ExampleScanController Start(Boolean withFake = false, params (String Method, Func<Object> Answer)[] overrides)
		{
			ILantavoScanService service = this._standIn;

			if (withFake)
			{
				// DispatchProxy.Create returns the interface type; the object derives from
				// FakeScanService, so the cast through Object reaches Overrides and StandIn.
				service = DispatchProxy.Create<ILantavoScanService, FakeScanService>();
				this._fake = (FakeScanService)(Object)service;
				this._fake.StandIn = this._standIn;
				foreach ((String method, Func<Object> answer) in overrides)
					this._fake.Overrides[method] = answer;
			}

			return this._controller = new ExampleScanController(service, this._previewUpdateManager, this._scannerController);
		}

		/// <summary>
		/// Polls every 20 ms for up to 10 s, then asserts the condition once more, so a timeout
		/// fails the test instead of hanging it.
		/// </summary>
		private static void WaitUntil(Func<Boolean> condition)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (!condition() && stopwatch.ElapsedMilliseconds < 10000)
				Thread.Sleep(20);
			Assert.True(condition());
		}

		/// <summary>
		/// Counts only calls that reached LantavoScanServiceStandIn; overridden
		/// RetrieveScannerStatus calls are not logged and not counted.
		/// </summary>
		private Int32 StatusPolls => this._standIn.Calls.Count(call => call == "RetrieveScannerStatus");

		/// <summary>
		/// Height 1500 mm at 300 dpi; width 0 is refused by LantavoScanServiceStandIn, and 1000
		/// gives a 1000 × 1500 mm scan of 2 + ⌈1500 / 1000⌉ = 4 stripe polls.
		/// </summary>
		private static LantavoScanSetting Setting(Double width, LantavoColorMode colorMode = LantavoColorMode.Full)
		{
			LantavoScanSetting scanSetting = new LantavoScanSetting { ColorMode = colorMode, OutputResolution = 300 };
			scanSetting.ScanSize.Width = width;
			scanSetting.ScanSize.Height = 1500;
			return scanSetting;
		}

		/// <summary>
		/// Width 0 is refused by the stand-in, so the request is built and recorded without a scan.
		/// </summary>
		private LantavoScanRequest Request(LantavoScanSetting scanSetting, Double resolutionFactor = 1)
		{
			// Starts a plain controller only if the test has not started one.
			this._controller ??= this.Start();
			// Blocks on Result; each call runs a whole StartScanAsync, so repeated calls send one
			// request each through the same controller.
			Assert.False(this._controller.StartScanAsync(scanSetting, false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, resolutionFactor).Result.ScanSuccessful);
			return this._standIn.LastRequest;
		}

		/// <summary>
		/// xUnit makes a new instance per test and disposes it afterwards, so each controller is
		/// disposed before the next test.
		/// </summary>
		public void Dispose()
		{
			this._controller?.Dispose();
		}

		[Fact]
		public void Polling_ReachesConnectedAndReady_RaisesStateInfoOnlyOnChange()
		{
			// Every status poll answers null at first, which is expected to show as Disconnected.
			ExampleScanController controller = this.Start(true, ("RetrieveScannerStatus", () => null));
			ConcurrentQueue<String> changes = new ConcurrentQueue<String>();
			controller.PropertyChanged += (sender, e) => changes.Enqueue(e.PropertyName);
			WaitUntil(() => controller.ScanServiceConnectionStatus == ConnectionState.Disconnected);

			// From now on LantavoScanServiceStandIn answers Ready, and only its answers are
			// counted.
			this._fake.Overrides.Clear();
			// At least three Ready answers, each a new status object, yet ScannerStateInfo must
			// have been raised just once over the whole run.
			WaitUntil(() => this.StatusPolls >= 3);

			Assert.Equal(ConnectionState.Connected, controller.ScanServiceConnectionStatus);
			Assert.Equal(LantavoScannerHardwareState.Ready, controller.ScannerHardwareStatus);
			Assert.Contains("ScannerHardwareStatus", changes);
			Assert.Single(changes, "ScannerStateInfo");
		}

		[Fact]
		public void Polling_ServiceThrows_DisconnectedWithFirmwareAndSerialCleared()
		{
			ExampleScanController controller = this.Start(true);
			// Waits until the first status has been forwarded, so clearing it later can be seen.
			WaitUntil(() => this._scannerController.FirmwareVersion == "1.2.3");

			// Throws straight from the proxy, not wrapped, on every status poll.
			this._fake.Overrides["RetrieveScannerStatus"] = () => throw new InvalidOperationException("Service down");
			WaitUntil(() => controller.ScanServiceConnectionStatus == ConnectionState.Disconnected);

			Assert.Equal(LantavoScannerHardwareState.None, controller.ScannerHardwareStatus);
			Assert.Equal(String.Empty, controller.ScannerInformation.SerialNumber);
			// The cleared firmware reaches the scanner controller as String.Empty, not null; it is
			// waited for rather than asserted at once.
			WaitUntil(() => this._scannerController.FirmwareVersion == String.Empty);
		}

		[Fact]
		public void ActiveScanner_ReachesServiceAsXmlCopy_NoneSendsNull()
		{
			ExampleScanController controller = this.Start();
			LantavoScannerInfoNG scanner = new LantavoScannerInfoNG { DisplayName = "Scanner A", Resolution = new LantavoScannerResolution { PhysicalResolution = new LantavoResolution { X = 1200 } } };

			// Asserted without waiting, so forwarding to the service and updating
			// ScannerInformation must happen inside the setter's PropertyChanged call.
			this._scannerController.ActiveScanner = scanner;

			// The service must get its own copy, equal in name and resolution.
			Assert.NotSame(scanner, this._standIn.ActiveScanner);
			Assert.Equal("Scanner A", this._standIn.ActiveScanner.DisplayName);
			Assert.Equal(1200, this._standIn.ActiveScanner.Resolution.PhysicalResolution.X);
			Assert.Equal("Scanner A", controller.ScannerInformation.DisplayName);

			this._scannerController.ActiveScanner = null;

			Assert.Null(this._standIn.ActiveScanner);
		}

		[Fact]
		public void ScannerInformation_MergedOnReady_FirmwareAndSerialForwarded()
		{
			LantavoScannerStatus busy = new LantavoScannerStatus { HardwareStatus = LantavoScannerHardwareState.Busy, FirmwareVersion = "1.2.3", SerialNumber = "SN-0001" };
			// Busy first, with information answering only a DisplayName; its null firmware and
			// serial number leave the ones taken from the status.
			ExampleScanController controller = this.Start(true, ("RetrieveScannerStatus", () => busy), ("RetrieveScannerInformation", () => new LantavoScannerInformation { DisplayName = "Merged" }));
			WaitUntil(() => controller.ScannerHardwareStatus == LantavoScannerHardwareState.Busy);

			// LantavoScanServiceStandIn then answers Ready, which is expected to fetch and merge
			// the scanner information.
			this._fake.Overrides.TryRemove("RetrieveScannerStatus", out _);
			WaitUntil(() => controller.ScannerInformation.DisplayName == "Merged");

			Assert.Equal("1.2.3", this._scannerController.FirmwareVersion);
			Assert.Equal("SN-0001", this._scannerController.SerialNumber);
		}

		/// <summary>
		/// Reports the first stripe and lets the scan end before the next poll.
		/// </summary>
		private Object StripeThenIdle()
		{
			// The first call yields Stripe and uses up one stripe poll.
			LantavoScanState state = this._standIn.RetrieveState();
			// Drains the remaining polls, so RetrieveScanResult sees none left; later calls
			// through this override all return Idle.
			while (this._standIn.RetrieveState() != LantavoScanState.Idle) { }
			return state;
		}

		/// <summary>
		/// Runs its posts on the one thread that pumps it, as a UI thread does, until the work ends.
		/// </summary>
		private sealed class UiThreadContext : SynchronizationContext
		{
			/// <summary>
			/// A BlockingCollection, so posts made from other threads queue up for the one pumping
			/// thread.
			/// </summary>
			private readonly BlockingCollection<(SendOrPostCallback Callback, Object State)> _posts = new BlockingCollection<(SendOrPostCallback Callback, Object State)>();

			public override void Post(SendOrPostCallback d, Object state) => this._posts.Add((d, state));

			public void Run(Func<Task> work)
			{
				// Set on the pumping thread so that awaits inside work resume through Post onto
				// this thread.
				SetSynchronizationContext(this);
				// Runs on the thread pool, so the loop below is ended from outside once work
				// completes; posts already queued still run first.
				work().ContinueWith(_ => this._posts.CompleteAdding(), TaskScheduler.Default);
				foreach ((SendOrPostCallback callback, Object state) in this._posts.GetConsumingEnumerable())
					callback(state);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public async Task StartScanAsync_Successful_CountsPreviewSizeAndClosesScan(Boolean endsBeforeResultPoll)
		{
			// false: LantavoScanServiceStandIn's own four stripe polls; true: one Stripe then
			// Idle, so the scan has ended before the poll that asks for the result.
			ExampleScanController controller = endsBeforeResultPoll ? this.Start(true, ("RetrieveState", this.StripeThenIdle)) : this.Start();

			// WaitAsync turns a hang into a TimeoutException after 10 s.
			LantavoScanResult result = await controller.StartScanAsync(Setting(1000), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1).WaitAsync(TimeSpan.FromSeconds(10));

			Assert.True(result.ScanSuccessful);
			// 1000 × 1500 mm in Full color: run length 1500 mm, color area 1000 × 1500 = 1500000
			// mm², one color scan and one in total.
			Assert.Equal(1500, this._scannerController.ScanCounter.RunLength, 3);
			Assert.Equal(1500000, this._scannerController.ScanCounter.ColorArea, 1);
			Assert.Equal((1, 0, 1), (this._scannerController.ScanCounter.ColorCount, this._scannerController.ScanCounter.MonoCount, this._scannerController.ScanCounter.Count));
			Assert.Contains("CloseScan", this._standIn.Calls);
			Assert.False(controller.ScanInProgress);
		}

		[Fact]
		public void StartScanAsync_SecondScanOnUiThread_RunsAfterFirst()
		{
			ExampleScanController controller = this.Start();
			LantavoScanResult[] results = null;
			// Both scans start on the same UI thread before either ends; the test expects the
			// second to wait and both to succeed. IsBackground keeps a hung thread from holding
			// the test process.
			Thread uiThread = new Thread(() => new UiThreadContext().Run(async () => results = await Task.WhenAll(controller.StartScanAsync(Setting(1000), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1), controller.StartScanAsync(Setting(1000), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1)))) { IsBackground = true };

			uiThread.Start();

			// Join times out after 10 s; results is set only once both scans are done.
			Assert.True(uiThread.Join(10000));
			Assert.All(results, result => Assert.True(result.ScanSuccessful));
			// Two scans, so the counter the controller last set must total 2.
			Assert.Equal(2, this._scannerController.ScanCounter.Count);
		}

		[Fact]
		public async Task StartScanAsync_RefusedOrNull_FailsClosesScanOrThrows()
		{
			ExampleScanController controller = this.Start();

			// Width 0 is refused: the result fails, the scan is still closed and nothing is
			// counted.
			Assert.False((await controller.StartScanAsync(Setting(0), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1)).ScanSuccessful);
			Assert.Contains("CloseScan", this._standIn.Calls);
			Assert.False(controller.ScanInProgress);
			Assert.Equal(0, this._scannerController.ScanCounter.Count);

			// A null setting is expected to end in ArgumentNullException.
			await Assert.ThrowsAsync<ArgumentNullException>(() => controller.StartScanAsync(null, false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1));
		}

		[Fact]
		public void ResetLightNormalizationWidthDetection_ResetPreviewAndCallService()
		{
			ExampleScanController controller = this.Start();

			controller.ResetScanner();
			controller.LightNormalization();
			controller.UpdateWidthDetection(LantavoCutMode.CutContinous);

			// Three calls, but only two preview resets expected; width detection reaches the
			// service with its mode name.
			Assert.Equal(2, this._previewUpdateManager.Resets);
			Assert.Contains("ResetScanner", this._standIn.Calls);
			Assert.Contains("LightNormalization", this._standIn.Calls);
			Assert.Contains("SetWidthDetection CutContinous", this._standIn.Calls);
		}

		[Fact]
		public void Dispose_StopsPolling()
		{
			this.Start();
			WaitUntil(() => this.StatusPolls >= 1);

			this._controller.Dispose();
			// Lets a poll already under way finish before the count is taken.
			Thread.Sleep(200);
			Int32 polls = this.StatusPolls;
			// A further 1.5 s in which any poll still scheduled would be logged.
			Thread.Sleep(1500);

			Assert.Equal(polls, this.StatusPolls);
		}

		[Fact]
		public void Rules_ColorModeMappingAndMonoCounters()
		{
			// The two enums are compared by name because their types differ; each pass sends a
			// refused width-0 request.
			foreach (LantavoColorMode colorMode in Enum.GetValues<LantavoColorMode>())
				Assert.Equal(colorMode.ToString(), this.Request(Setting(0, colorMode)).ColorMode.ToString());

			// The same controller, started by Request, scans 1000 × 1500 mm in Grayscale, which is
			// expected to count as mono with an area of 1500000 mm².
			Assert.True(this._controller.StartScanAsync(Setting(1000, LantavoColorMode.Grayscale), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1).Result.ScanSuccessful);
			Assert.Equal((0, 1, 1500000.0), (this._scannerController.ScanCounter.ColorCount, this._scannerController.ScanCounter.MonoCount, Math.Round(this._scannerController.ScanCounter.MonoArea)));
		}

		[Fact]
		public void Rules_OriginalTypeAutomaticAsText_MonochromeSettingsOverride()
		{
			foreach (LantavoKipScanOriginalType originalType in Enum.GetValues<LantavoKipScanOriginalType>())
			{
				LantavoScanSetting scanSetting = Setting(0);
				scanSetting.ScanQualityPreset = new LantavoScanQualityPreset { ScannerSetting = new LantavoScannerSetting { KipScanOriginalType = originalType } };
				// Automatic from the preset is expected as Text, every other type under the same
				// name.
				Assert.Equal(originalType == LantavoKipScanOriginalType.Automatic ? "Text" : originalType.ToString(), this.Request(scanSetting).ScannerSpecific.KipScanOriginalType.ToString());
			}

			LantavoScanSetting monochrome = Setting(0, LantavoColorMode.Monochrome);
			monochrome.DoDespeckle = true;
			monochrome.ScanQualityPreset = new LantavoScanQualityPreset { ScannerSetting = new LantavoScannerSetting { KipScanOriginalType = LantavoKipScanOriginalType.Line } };
			// A Monochrome scan takes original type, despeckle, threshold and brightness from
			// these settings: Automatic stays Automatic, and DoDespeckle true gives way to the
			// settings' default false.
			monochrome.ScannerSettingMonochrome = new LantavoScannerSettingMonochrome { KipScanOriginalType = LantavoKipScanOriginalType.Automatic, Threshold = 128, Brightness = 10 };
			LantavoScanRequest request = this.Request(monochrome);

			Assert.Equal(KipScanOriginalType.Automatic, request.ScannerSpecific.KipScanOriginalType);
			Assert.False(request.ScannerSpecific.Despeckle);
			Assert.Equal((128, 10), (request.ScannerSpecific.Threshold, request.ScannerSpecific.Brightness));
		}

		[Fact]
		public void Rules_EnsureScanLengthOffOnlyForCutContinous()
		{
			LantavoScanSetting scanSetting = Setting(0);
			// The default ScanMode, CutStandard, keeps DoEnsureScanLength on.
			Assert.True(this.Request(scanSetting).DoEnsureScanLength);

			scanSetting.ScanMode = LantavoCutMode.CutContinous;
			Assert.False(this.Request(scanSetting).DoEnsureScanLength);
		}

		/// <summary>
		/// Output = 300 dpi × factor, capped at the active scanner's physical X: 300 × 2.5 = 750
		/// passes under 1200, without a scanner it is capped at 600, 0.5 gives 150 and factor 0
		/// leaves 300.
		/// </summary>
		[Theory]
		[InlineData(2.5, 0, 600)]
		[InlineData(2.5, 1200, 750)]
		[InlineData(0.5, 0, 150)]
		[InlineData(0, 0, 300)]
		public void Rules_ResolutionFactorCappedAtPhysicalResolution(Double resolutionFactor, Double physicalX, Double expected)
		{
			this.Start();
			// physicalX 0 leaves ActiveScanner unset.
			if (physicalX > 0)
				this._scannerController.ActiveScanner = new LantavoScannerInfoNG { Resolution = new LantavoScannerResolution { PhysicalResolution = new LantavoResolution { X = physicalX } } };

			Assert.Equal(expected, this.Request(Setting(0), resolutionFactor).OutputResolution);
		}

		[Fact]
		public async Task Rules_ExceptionStateDuringPreview_FailedResult()
		{
			// Every state poll answers Exception, so the scan never delivers a stripe.
			ExampleScanController controller = this.Start(true, ("RetrieveState", () => LantavoScanState.Exception));

			LantavoScanResult result = await controller.StartScanAsync(Setting(1000), false, LantavoDocumentFormatType.Iso, LantavoScanSpeed.Normal, 1);

			Assert.False(result.ScanSuccessful);
			Assert.Contains("CloseScan", this._standIn.Calls);
			// A failed scan adds nothing to the counters.
			Assert.Equal(0, this._scannerController.ScanCounter.Count);
		}
	}
}
