/*
 * Base for plugin subsystems. Initialize stores the plugin, marks the subsystem initialized and
 * clears Abort, and Uninitialize undoes the first two. Run and ParameterizedRun throw unless a
 * subclass overrides them.
 */
using System;

namespace FFXIV_ACT_Plugin
{
	public abstract class SubsystemBase
	{
		internal virtual void Initialize(FFXIV_ACT_Plugin plugin, object config)
		{
			this._plugin = plugin;
			this._Initialized = true;
			this._Abort = false;
		}

		internal virtual void Uninitialize()
		{
			this._Initialized = false;
			this._plugin = null;
		}

		/* PROPERTIES */

		public bool Abort
		{
			get
			{
				return this._Abort;
			}
			set
			{
				this._Abort = value;
			}
		}

		public bool Initialized
		{
			get
			{
				return this._Initialized;
			}
			set
			{
				this._Initialized = value;
			}
		}

		/* INTERNAL METHODS */

		internal virtual void Run()
		{
			// A subclass meant to be run must override whichever entry point it is started
			// through.
			throw new ApplicationException("Not Implemented.");
		}

		internal virtual void ParameterizedRun(object parameter)
		{
			throw new ApplicationException("Not Implemented.");
		}

		/* FIELDS */

		protected FFXIV_ACT_Plugin _plugin;
		private bool _Abort;
		private bool _Initialized;
	}
}
