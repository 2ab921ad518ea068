/*
 * Sequential-layout options block for the OpenMsgQueue call, marshalled field by field as a native
 * structure.
 */
using System.Runtime.InteropServices;

namespace Lock
{
	/// <summary>
	/// Class used for the OpenMsgQueue call
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class MSGQUEUEOPTIONS
	{
		public int dwSize;
		public int dwFlags;
		public int dwMaxMessages;
		public int cbMaxMessage;
		public int bReadAccess;

		public MSGQUEUEOPTIONS()
		{
			// Size is taken from the marshalled layout, not the managed object.
			dwSize = Marshal.SizeOf(typeof (MSGQUEUEOPTIONS));
			dwFlags = 0;
			dwMaxMessages = 0;
			cbMaxMessage = 100;
			bReadAccess = 0;
		}
	}
}
