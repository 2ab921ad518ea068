using System;

namespace Lock
{
	/// <summary>
	/// Power state flags carried by a power broadcast.
	/// </summary>
	[Flags]
	enum PowerState
	{
		/// <summary>
		/// The device's screen-off power state (the idle state, screen and backlight off).
		/// </summary>
		POWER_STATE_SCREEN_OFF = 0x00100000
	}
}
