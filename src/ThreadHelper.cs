using System;
using System.Diagnostics;
using System.Threading;

namespace FFXIV_ACT_Plugin
{
	/// <summary>
	/// Runs a subsystem's Run() (no parameter) or ParameterizedRun(parameter) on a background thread.
	/// </summary>
	internal class ThreadHelper
	{
		private const int c_StopWaitMilliseconds = 500;

		private Thread _thread;
		private SubsystemBase _subsystem;

		public void Initialize(SubsystemBase subsystem, object parameter)
		{
			this._subsystem = subsystem;
			this._thread = new Thread(() =>
			{
				try
				{
					if (parameter == null)
					{
						subsystem.Run();
					}
					else
					{
						subsystem.ParameterizedRun(parameter);
					}
				}
				catch (ThreadAbortException)
				{
					// expected when Uninitialize has to stop the thread
				}
				catch (Exception ex)
				{
					// an exception must not end the host process
					Trace.WriteLine(subsystem.GetType().Name + " stopped: " + ex);
				}
			});
			this._thread.IsBackground = true;
			this._thread.Name = subsystem.GetType().Name;
			this._thread.Start();
		}

		/// <summary>Asks the subsystem to stop, waits a short while, then aborts the thread.</summary>
		public void Uninitialize()
		{
			if (this._subsystem != null)
			{
				this._subsystem.Abort = true;
			}
			if (this._thread != null && this._thread != Thread.CurrentThread && this._thread.IsAlive && !this._thread.Join(c_StopWaitMilliseconds))
			{
				this._thread.Abort();
			}
			this._thread = null;
		}
	}
}
