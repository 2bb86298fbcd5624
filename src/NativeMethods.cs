/*
 * Declares the Windows calls the plugin makes through P/Invoke. They read another process's
 * memory, get the foreground window and its title, and fetch the system TCP connection table,
 * together with the table-class enum and the row layout that table returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FFXIV_ACT_Plugin
{
	/// <summary>Windows API declarations.</summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// SetLastError lets a failed read's Win32 error code be fetched after the call returns
		/// false.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, [Out] byte[] lpBuffer, IntPtr nSize, ref IntPtr lpNumberOfBytesRead);

		[DllImport("user32.dll")]
		public static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		public static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, uint ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

		/// <summary>
		/// Members are numbered from 0 in this order and passed to the native call as those
		/// numbers, so the order must stay as it is.
		/// </summary>
		public enum TCP_TABLE_CLASS
		{
			TCP_TABLE_BASIC_LISTENER,
			TCP_TABLE_BASIC_CONNECTIONS,
			TCP_TABLE_BASIC_ALL,
			TCP_TABLE_OWNER_PID_LISTENER,
			TCP_TABLE_OWNER_PID_CONNECTIONS,
			TCP_TABLE_OWNER_PID_ALL,
		}

		/// <summary>One row of the TCP_TABLE_OWNER_PID_* tables (MIB_TCPROW_OWNER_PID).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_TCPROW_EX
		{
			/// <summary>
			/// Sequential layout means the field order and sizes must match the native row exactly
			/// for rows read from the table buffer.
			/// </summary>
			public uint dwState;
			public uint dwLocalAddr;
			public uint dwLocalPort;
			public uint dwRemoteAddr;
			public uint dwRemotePort;
			public int dwProcessId;
		}
	}
}
