/*
 * Shared base types of the client: the change-notifying controller base, connection state,
 * tracing, the polling timer, the semaphore holder and small extensions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace De.Lantavo.Common
{
	public enum ConnectionState { None, Connected, Disconnected }

	public abstract class LantavoControllerBase : INotifyPropertyChanged
	{
		private readonly Boolean _raisePropertyChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// With raisePropertyChanged false, OnPropertyChanged raises nothing.
		/// </summary>
		protected LantavoControllerBase(Boolean raisePropertyChanged)
		{
			this._raisePropertyChanged = raisePropertyChanged;
		}

		protected void OnPropertyChanged(String propertyName)
		{
			if (this._raisePropertyChanged)
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public static class LantavoTracer
	{
		public static void TraceInfo(String format, params Object[] args)
		{
			Trace.TraceInformation(format, args);
		}

		public static void TraceDebug(String format, params Object[] args)
		{
			Trace.WriteLine(String.Format(format, args), "Debug");
		}

		public static void TraceWarning(String message)
		{
			Trace.TraceWarning(message);
		}

		public static void TraceException(Exception ex)
		{
			Trace.TraceError(ex.ToString());
		}
	}

	/// <summary>
	/// Calls the function after dueTime ms, then every period ms after the previous call has
	/// completed, until stopped. A call returning false ends the polling unless continueOnFalse
	/// is set; a call that throws ends it too.
	/// </summary>
	public sealed class LantavoTimer : IDisposable
	{
		private readonly String _name;
		private readonly Int32 _dueTime;
		private readonly Int32 _period;
		private readonly Boolean _continueOnFalse;
		private readonly Func<CancellationToken, Task<Boolean>> _function;
		private CancellationTokenSource _cancellation;

		public LantavoTimer(String name, Int32 dueTime, Int32 period, Boolean continueOnFalse, Func<CancellationToken, Task<Boolean>> function)
		{
			this._name = name;
			this._dueTime = dueTime;
			this._period = period;
			this._continueOnFalse = continueOnFalse;
			this._function = function;
		}

		public void Start()
		{
			this._cancellation = new CancellationTokenSource();
			CancellationToken token = this._cancellation.Token;

			Task.Run(async () =>
			{
				try
				{
					await Task.Delay(this._dueTime, token).ConfigureAwait(false);

					while (await this._function(token).ConfigureAwait(false) || this._continueOnFalse)
						await Task.Delay(this._period, token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{ }
				catch (Exception ex)
				{
					LantavoTracer.TraceWarning(this._name + " ended: " + ex.MessageAndType());
				}
			});
		}

		public void Stop()
		{
			this._cancellation?.Cancel();
		}

		public void Dispose()
		{
			this.Stop();
			this._cancellation?.Dispose();
		}
	}

	public class LantavoSemaphore
	{
		public SemaphoreSlim Semaphore { get; }

		public LantavoSemaphore(Int32 initialCount, Int32 maxCount)
		{
			this.Semaphore = new SemaphoreSlim(initialCount, maxCount);
		}
	}

	public static class LantavoTaskExtensions
	{
		public static Task<T> CreateCompletedTask<T>(T result)
		{
			return Task.FromResult(result);
		}
	}

	public static class LantavoExtensions
	{
		public static String MessageAndType(this Exception ex)
		{
			return ex.Message + " (" + ex.GetType().Name + ")";
		}

		/// <summary>
		/// Copies the object by serializing it to XML and reading it back.
		/// </summary>
		public static T DeepCloneByXml<T>(this T source)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			using (MemoryStream stream = new MemoryStream())
			{
				serializer.Serialize(stream, source);
				stream.Position = 0;
				return (T)serializer.Deserialize(stream);
			}
		}
	}
}
