/*
 * Declares user32 functions through P/Invoke so WPF code can act on native windows. App brings a
 * launched program's main window to the foreground, and InstallView registers a named message and
 * posts it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Updater
{
	class WindowHelpers
	{
		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		[DllImport("user32.dll")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, UInt32 dwNewLong);

		[DllImport("user32.dll")]
		public static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);   

		[DllImport("user32.dll")]
		public static extern int SetForegroundWindow(IntPtr hwnd);

		/// <summary>
		/// RegisterWindowMessage returns the same id for the same string in every process, which
		/// lets separate programs agree on a message.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true, ExactSpelling=false)]
		public static extern uint RegisterWindowMessage(string lpString);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
    }    
}
