using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace NCoverExplorer.Core.Utilities
{
	/// <summary>
	/// When you need to communicate with a program that is already running,
	/// without spawning extra processes, you cannot use .Net Remoting since 
	/// it spawns a process of its own. The best is to use the COPYDATASTRUCT
	/// since its pretty much the only mechanism that .NET allows for Full
	/// Duplex Interprocess Communication.
	/// </summary>
	public sealed class RemoteController
	{
		#region Win32 Interop
		/// <summary>
		/// Win32 WM_COPYDATA message number.
		/// </summary>
		private const short WM_COPYDATA = 74;

		[DllImport("user32.dll")]
		private static extern bool SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);

		/// <summary>
		/// Field order and widths must match the native COPYDATASTRUCT layout: a pointer-sized tag,
		/// a byte count, then a data pointer.
		/// </summary>
		struct CopyDataStruct
		{
			public IntPtr Padding;
			public int Size;
			public IntPtr Buffer;
		}
		#endregion // Win32 Interop

		[CoverageExclude]
		private RemoteController()
		{
		}

		/// <summary>
		/// This is called in WndProc to Receive the message. Note that
		/// this function does not filter incoming messages. So check the
		/// message against the cds.dwData and other headers
		/// </summary>
		/// <param name="m">The Message we have generated</param>
		/// <returns>Returns the text property of the message</returns>
		public static string Receive(Message m)
		{   
			CopyDataStruct cds = (CopyDataStruct)m.GetLParam(typeof(CopyDataStruct));
			// The checked cast throws on a negative size instead of allocating an oversized array.
			byte[] sarr = new byte[checked((uint)cds.Size)];
			Marshal.Copy(cds.Buffer, sarr, 0, cds.Size);
			// Bytes are read as UTF-16 to match Send, which copies chars of two bytes each.
			string iMsg = Encoding.Unicode.GetString(sarr);
			return iMsg;
		}

		/// <summary>
		/// Send a string to the remote application. Typically called by
		/// another process. This function does not distunguish between
		/// types or source although it should.
		/// </summary>
		/// <param name="intPtr">The target Processes WnfProx</param>
		/// <param name="message">The message to send</param>
		/// <returns>true if the transmit was a success</returns>
		public static bool Send(IntPtr intPtr, string message)
		{
			if (intPtr != IntPtr.Zero)
			{
				char[] cc = message.ToCharArray();

				CopyDataStruct cds = new CopyDataStruct();
				cds.Padding = IntPtr.Zero;
				// Byte count is twice the char count; for example "a;b" sends 6 bytes.
				cds.Size = cc.Length*2;
				cds.Buffer = Marshal.AllocHGlobal(cds.Size);
				Marshal.Copy(cc, 0, cds.Buffer, cc.Length);
				// SendMessage blocks until the receiver handles the message, so the buffer can be
				// freed straight after.
				bool success = SendMessage(intPtr, WM_COPYDATA, IntPtr.Zero, ref cds);
				Marshal.FreeHGlobal(cds.Buffer);
				return success;
			}
			else
			{
				// A zero handle sends nothing and reports failure.
				return false;
			}
		}
	}
}
