using System;

namespace Lock
{
	/// <summary>
	/// Power broadcast types (PBT_*) that RequestPowerNotifications asks for; combined as flags.
	/// </summary>
	[Flags]
	enum PowerEventType
	{
		PBT_TRANSITION = 0x1,
		PBT_RESUME = 0x2,
		PBT_POWERSTATUSCHANGE = 0x4
	}
}
