using System;

namespace Galaxy
{
	/// <summary>
	/// Base of every listener: holds the native listener and its type, and deletes the native
	/// listener once, on Dispose or in the finalizer.
	/// </summary>
	public abstract class IGalaxyListener : IDisposable
	{
		internal IntPtr instance;
		internal uint listenerType;
		internal bool disposed;

		~IGalaxyListener()
		{
			Dispose(false);
		}

		public uint GetListenerType()
		{
			return listenerType;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Repeated calls do nothing once disposed.
		/// </summary>
		internal virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				DeleteInstance();
				disposed = true;
			}
		}

		internal abstract void DeleteInstance();
	}
}
