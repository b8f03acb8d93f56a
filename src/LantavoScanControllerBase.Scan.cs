/*
 * Runs one scan from start to finish. StartScanAsync turns a LantavoScanSetting into a
 * LantavoScanRequest and sends it to ScanService together with the paper system. It then polls
 * the service state twice on pool threads: first until stripe data appears, so a preview image can
 * be built and its size stored in _latestScanSize, then until the state settles in Idle or
 * Exception, so the result can be fetched. A one-slot semaphore stops scans from overlapping, and
 * the finally block closes the scan, clears ScanInProgress and frees the slot. Successful scans
 * add their size to the scanner controller's counters.
 */
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using LantavoNewScannerPortable;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using KIP.BoundaryContracts.GraphicEngines;
using KIP.BoundaryContracts.Presets;

namespace De.Lantavo.Client.Common.Controllers
{
	public partial class LantavoScanControllerBase
	{
		private Boolean _disposed;
		/// <summary>
		/// Initial and maximum count of 1, so only one StartScanAsync call works with ScanService
		/// at a time; a second caller waits in WaitAsync until the first releases in finally.
		/// </summary>
		private readonly LantavoSemaphore _scanServiceSemaphore = new LantavoSemaphore(1, 1);

		/// <summary>
		/// Always returns a result object. Exceptions from building the request, polling or
		/// fetching the result are traced and swallowed, and a null result becomes one with
		/// ScanSuccessful false. A resolutionFactor of zero or less leaves the configured output
		/// resolution unchanged.
		/// </summary>
		public async Task<LantavoScanResult> StartScanAsync(LantavoScanSetting scanSetting, Boolean isPreviewScan, LantavoDocumentFormatType documentFormatType, LantavoScanSpeed scanSpeed, Double resolutionFactor)
		{
			if (scanSetting == null)
				throw new ArgumentNullException(nameof(scanSetting));

			LantavoScanResult result = null;

			// Awaited, so the calling thread stays free for the running scan. Only the release in
			// finally lets the next scan proceed, so every step after this one has to stay inside
			// the try.
			await this._scanServiceSemaphore.Semaphore.WaitAsync().ConfigureAwait(true);

			try
			{
				LantavoScanRequest scanRequest = new LantavoScanRequest();

				scanRequest.ScanSize.Width = scanSetting.ScanSize.Width;
				scanRequest.ScanSize.Height = scanSetting.ScanSize.Height;
				scanRequest.DoAutomaticHeight = scanSetting.AutomaticHeight;
				scanRequest.DoAutomaticWidth = scanSetting.AutomaticWidth;
				// Every cut mode except CutContinous asks the scanner to ensure the scan length.
				scanRequest.DoEnsureScanLength = scanSetting.ScanMode != LantavoCutMode.CutContinous;
				switch (scanSetting.ColorMode)
				{
					case (LantavoColorMode.BlackWhite):
					{
						scanRequest.ColorMode = ColorMode.BlackWhite; break;
					}
					case (LantavoColorMode.Grayscale):
					{
						scanRequest.ColorMode = ColorMode.Grayscale; break;
					}
					case (LantavoColorMode.Monochrome):
					{
						scanRequest.ColorMode = ColorMode.Monochrome; break;
					}
					case (LantavoColorMode.SingleColor):
					{
						scanRequest.ColorMode = ColorMode.SingleColor; break;
					}
					case (LantavoColorMode.Full):
					{
						scanRequest.ColorMode = ColorMode.Full; break;
					}
					// An unmapped color mode leaves ColorMode at the value the new request already
					// holds and only logs a warning.
					default :
					{
						LantavoTracer.TraceWarning("Unknown color mode."); break;
					}
				}

				scanRequest.OutputResolution = scanSetting.OutputResolution;
				scanRequest.ScanScalingFactor = scanRequest.ScanScalingFactor;

				scanRequest.PostScalingFactor = 1;

				scanRequest.DoDeskew = scanSetting.DoDeskew;
				scanRequest.DoHorizontalMirroring = scanSetting.Mirroring == LantavoMirroring.Horizontal;
				scanRequest.DoInvert = scanSetting.DoInvert;
				scanRequest.ScannerSpecific.Despeckle = scanSetting.DoDespeckle;

				scanRequest.Margins.Right = scanSetting.Margins.Right;
				scanRequest.Margins.Left = scanSetting.Margins.Left;
				scanRequest.Margins.Top = scanSetting.Margins.Top;
				scanRequest.Margins.Bottom = scanSetting.Margins.Bottom;

				scanRequest.TopLabel = scanSetting.TopLabel;

				// A missing preset or scanner setting falls back to Automatic.
				switch (scanSetting.ScanQualityPreset?.ScannerSetting?.KipScanOriginalType ?? LantavoKipScanOriginalType.Automatic)
				{
					case (LantavoKipScanOriginalType.Automatic):
					{
						scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Automatic;
						break;
					}
					case (LantavoKipScanOriginalType.Line):
					{
						scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Line;
						break;
					}
					case (LantavoKipScanOriginalType.Photo):
					{
						scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Photo;
						break;
					}
					case (LantavoKipScanOriginalType.Text):
					{
						scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Text;
						break;
					}
					default:
					{
						LantavoTracer.TraceWarning("Unknown KipScanOriginalType."); break;
					}
				}

				// Automatic is replaced by Text here, so non-monochrome requests never send
				// Automatic; the monochrome block below runs afterwards and can set Automatic
				// again.
				scanRequest.ScannerSpecific.KipScanOriginalType = scanRequest.ScannerSpecific.KipScanOriginalType == KipScanOriginalType.Automatic ? KipScanOriginalType.Text : scanRequest.ScannerSpecific.KipScanOriginalType;

				scanRequest.PreviewPixelWidth = 500;

				// In monochrome mode, values from ScannerSettingMonochrome overwrite fields set
				// above from the general setting, including Despeckle and KipScanOriginalType.
				if (scanSetting.ColorMode == LantavoColorMode.Monochrome)
				{
					scanRequest.ScannerSpecific.AutomaticThresholdMode = scanSetting.ScannerSettingMonochrome.AutomaticThresholdMode;
					scanRequest.ScannerSpecific.Brightness = scanSetting.ScannerSettingMonochrome.Brightness;
					scanRequest.ScannerSpecific.Contrast = scanSetting.ScannerSettingMonochrome.Contrast;
					scanRequest.ScannerSpecific.Despeckle = scanSetting.ScannerSettingMonochrome.Despeckle;

					switch (scanSetting.ScannerSettingMonochrome.KipScanOriginalType)
					{
						case (LantavoKipScanOriginalType.Automatic):
						{
							scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Automatic;
							break;
						}
						case (LantavoKipScanOriginalType.Line):
						{
							scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Line;
							break;
						}
						case (LantavoKipScanOriginalType.Photo):
						{
							scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Photo;
							break;
						}
						case (LantavoKipScanOriginalType.Text):
						{
							scanRequest.ScannerSpecific.KipScanOriginalType = KipScanOriginalType.Text;
							break;
						}
						default:
						{
							LantavoTracer.TraceWarning("Unknown KipScanOriginalType."); break;
						}
					}

					scanRequest.ScannerSpecific.RemoveBackground = scanSetting.ScannerSettingMonochrome.RemoveBackground;
					scanRequest.ScannerSpecific.Sharpness = scanSetting.ScannerSettingMonochrome.Sharpness;
					scanRequest.ScannerSpecific.Threshold = scanSetting.ScannerSettingMonochrome.Threshold;
				}

				scanRequest.ScanSpeed = scanSpeed;

				// Scales the configured resolution and caps it at the active scanner's physical X
				// resolution, or at 600 when that is unknown. For example, 300 with factor 2.5
				// gives 750, capped to 600, while factor 0.5 gives 150.
				if (resolutionFactor > 0)
				{
					Double physicalMax = this._scannerController.ActiveScanner?.Resolution?.PhysicalResolution?.X ?? 600;

					scanRequest.OutputResolution = Math.Min(Math.Round(scanRequest.OutputResolution * resolutionFactor), physicalMax);
				}

				// The paper system is set before the request inside one proxied call; only the
				// Boolean from SetScanRequest decides whether the scan goes ahead.
				if (await this.ExecuteServiceProxyCall(() =>
				{
					this.ScanService.SetPaperSystem(documentFormatType);
					return this.ScanService.SetScanRequest(scanRequest);

				}).ConfigureAwait(true))
				{
					this.ScanInProgress = true;
					// Preview transfer has to finish before the result is fetched, because it sets
					// _latestScanSize, which the counters below read. It throws if the state
					// switches to Idle or Exception, or reads Exception on the first poll, before
					// stripe data arrives; that ends in the catch with a failed result.
					await this.TransferImageDataThreadAsync().ConfigureAwait(true);
					result = await this.RetrieveScanResultAsync().ConfigureAwait(true);
				}
				else
				{
					LantavoTracer.TraceWarning("ScanRequest failed!");
				}

				// A new counter is merged with the current ones, then the scan's height is added
				// to RunLength and its width times height to the color or mono area. For example,
				// a 900 by 1200 scan adds 1200 and 1,080,000. Only ColorMode.Full counts as color.
				if (result != null && result.ScanSuccessful)
				{
					LantavoScanCounter scanCounter = new LantavoScanCounter();
					scanCounter.Merge(this._scannerController.ScanCounter);
					scanCounter.RunLength += this._latestScanSize.Height;

					if (scanRequest.ColorMode == ColorMode.Full)
					{
						scanCounter.ColorArea += this._latestScanSize.Width * this._latestScanSize.Height;
						scanCounter.ColorCount++;
					}
					else
					{
						scanCounter.MonoArea += this._latestScanSize.Width * this._latestScanSize.Height;
						scanCounter.MonoCount++;
					}

					scanCounter.Count++;

					this._scannerController.SetScanCounter(scanCounter);
				}
			}
			catch (Exception ex)
			{
				LantavoTracer.TraceException(ex);
			}
			finally
			{
				// Also runs when the request was rejected or polling threw, so CloseScan is called
				// after every attempt that got past Wait.
				this.CleanupImageTransfer();
				this.ScanInProgress = false;
				this._scanServiceSemaphore.Semaphore.Release();
			}

			return result ?? new LantavoScanResult { ScanSuccessful = false };
		}

		public void ResetScanner()
		{
			// The preview state is cleared before the service is reset.
			this._scanPreviewUpdateManager.Reset();
			this.ExecuteServiceProxyCall(this.ScanService.ResetScanner);
		}

		public void LightNormalization()
		{
			this._scanPreviewUpdateManager.Reset();
			this.ExecuteServiceProxyCall(this.ScanService.LightNormalization);
		}

		public void UpdateWidthDetection(LantavoCutMode scanMode)
		{
			this.ExecuteServiceProxyCall(() => { return this.ScanService.SetWidthDetection(scanMode); });
		}

		/// <summary>
		/// Empty hooks that derived controllers can override.
		/// </summary>
		public virtual void StopScanService()
		{ }

		public virtual void StartScanService()
		{ }

		private Task TransferImageDataThreadAsync()
		{
			return Task.Run(TransferImageDataAsync);
		}

		/// <summary>
		/// Polls ScanService every 100 ms. scanStatePrev starts at Idle, so an Idle reading at the
		/// start is tolerated while the scan begins. A later switch into Idle or Exception throws,
		/// with the service's stored exception as the inner exception. The first switch into Stripe
		/// or Stripes loads one preview image, stores its size and ends the loop; states not listed
		/// keep it polling.
		/// </summary>
		private async Task TransferImageDataAsync()
		{
			LantavoScanState scanStatePrev = LantavoScanState.Idle;
			// The loop runs while this is true; it is cleared once stripe data has been handled.
			Boolean continuePolling = true;

			while (continuePolling)
			{
				LantavoScanState scanState = this.ExecuteServiceProxyCall(this.ScanService.RetrieveState);

				switch (scanState)
				{
					case (LantavoScanState.Idle):
					case (LantavoScanState.Exception):
					{
						if (scanStatePrev != scanState)
						{
							Exception ex = this.ExecuteServiceProxyCall(this.ScanService.RetrieveStateException);
							throw new InvalidOperationException("Scan not possible", ex);
						}

						break;
					}
					case (LantavoScanState.Stripes):
					case (LantavoScanState.Stripe):
					{
						if (scanStatePrev != scanState)
						{
							LantavoPreviewInfoResponse previewInfoResponse = this.ExecuteServiceProxyCall(this.ScanService.RetrievePreviewInfo);

							// Without preview info no image is built and _latestScanSize keeps its
							// earlier value, but the loop still ends.
							if (previewInfoResponse != null)
							{
								using (Stream previewStream = this.ExecuteServiceProxyCall(this.ScanService.RetrievePreviewStream))
								{
									this._latestScanSize = this._scanPreviewUpdateManager.ConvertStreamToImage(previewStream, previewInfoResponse);
								}
							}

							continuePolling = false;
						}

						break;
					}
				}

				scanStatePrev = scanState;

				await Task.Delay(100).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Runs the blocking poll on a pool thread; ConfigureAwait(true) resumes on the caller's
		/// context.
		/// </summary>
		private async Task<LantavoScanResult> RetrieveScanResultAsync()
		{
			return await Task.Run(this.RetrieveScanResult).ConfigureAwait(true);
		}

		private async Task<LantavoScannerInformation> RetrieveScannerInformationAsync()
		{
			return await Task.Run(this.RetrieveScannerInformation).ConfigureAwait(true);
		}

		/// <summary>
		/// Polls every 100 ms until a result is obtained. A result is fetched only on a switch into
		/// Idle or Exception; polling starts from Stripe, where the preview transfer ended, so a
		/// first poll that already reads Idle fetches it. A null result keeps the loop polling
		/// until the next switch.
		/// </summary>
		private LantavoScanResult RetrieveScanResult()
		{
			ManualResetEvent pauseEvent = null;
			LantavoScanResult result = null;

			try
			{
				LantavoScanState scanStatePrev = LantavoScanState.Stripe;
				Boolean continuePolling = true;
				// This event is never signalled, so WaitOne(100) works as a 100 ms pause between
				// polls.
				pauseEvent = new ManualResetEvent(false);

				while (continuePolling)
				{
					LantavoScanState scanState = this.ExecuteServiceProxyCall(this.ScanService.RetrieveState);

					switch (scanState)
					{
						case (LantavoScanState.Idle):
						case (LantavoScanState.Exception):
						{
							if (scanStatePrev != scanState)
							{
								result = this.ExecuteServiceProxyCall(this.ScanService.RetrieveScanResult);

								if (result != null)
								{
									continuePolling = false;
								}
							}

							break;
						}
					}

					scanStatePrev = scanState;

					pauseEvent.WaitOne(100);
				}
			}
			finally
			{
				pauseEvent?.Dispose();
			}

			return result;
		}

		private void CleanupImageTransfer()
		{
			this.ExecuteServiceProxyCall(this.ScanService.CloseScan);
		}
	}
}
