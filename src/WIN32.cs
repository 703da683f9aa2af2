using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace EDCSender
{
	public class WIN32
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[DllImport("user32.dll")]
		public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);
	}

	/// <summary>
	/// A window handle that Windows Forms takes as an owner.
	/// </summary>
	public class HWND : IWin32Window
	{
		private IntPtr m_hWnd;

		public HWND(IntPtr hWnd)
		{
			m_hWnd = hWnd;
		}

		public IntPtr Handle
		{
			get { return m_hWnd; }
		}
	}
}
