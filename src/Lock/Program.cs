/*
 * Entry point that runs the lock form's message loop until it closes.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace Lock
{
	static class Program
	{
		[MTAThread]
		static void Main()
		{
			Application.Run(new LockForm());
		}
	}
}
