/*
 * Supplies the base service-call wrappers and disposal for the scan controller. Both
 * ExecuteServiceProxyCall overloads simply invoke the delegate; for a null delegate they do
 * nothing or return the default value. They are virtual, so a derived controller can wrap every
 * ScanService call made in the other parts. Dispose detaches the event handlers added in the
 * constructor and stops the status timer.
 */
using De.Lantavo.Client.Common.ServiceProxies;
using De.Lantavo.Common;
using De.Lantavo.Common.Model;
using De.Lantavo.Scanner;
using KIP.BoundaryContracts.GraphicEngines;
using KIP.BoundaryContracts.Presets;
using System;

namespace De.Lantavo.Client.Common.Controllers
{
	public partial class LantavoScanControllerBase : IDisposable
	{
		protected virtual void ExecuteServiceProxyCall(Action action)
		{
			if (action != null)
				action();
		}

		/// <summary>
		/// Returns default, null for reference types, when no delegate is given; exceptions from
		/// the delegate propagate unchanged.
		/// </summary>
		protected virtual TReturn ExecuteServiceProxyCall<TReturn>(Func<TReturn> func)
		{
			if (func == null)
				return default;

			return func();
		}

		/// <summary>
		/// Cleanup runs only once; a later call finds _disposed set and does nothing.
		/// </summary>
		protected virtual void Dispose(Boolean disposing)
		{
			if (!this._disposed)
			{
				if (disposing)
				{
					this.PropertyChanged -= this.This_PropertyChanged;

					this._timerUpdateScannerStatus.Stop();
					this._timerUpdateScannerStatus?.Dispose();

					if (this._scannerController != null)
					{
						this._scannerController.PropertyChanged -= this.ScannerController_PropertyChanged;
					}

					if (this.ScannerInformation != null)
						this.ScannerInformation.PropertyChanged -= this.ScannerInformation_PropertyChanged;
				}

				this._disposed = true;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
