using System;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin
{
	public static class ControlExtensions
	{
		/// <summary>Runs the code on the control's thread.</summary>
		public static void UIThread(this Control control, Action code)
		{
			if (control.InvokeRequired)
			{
				control.Invoke(code);
			}
			else
			{
				code();
			}
		}
	}
}
