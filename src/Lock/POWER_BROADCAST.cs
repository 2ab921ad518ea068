using System;

namespace Lock
{
	/// <summary>
	/// Wrap a POWER_BROADCAST structure
	/// </summary>
	class POWER_BROADCAST
	{
		/// <summary>
		/// Layout read here: message at offset 0, flags at 4, payload length at 8, payload from 12.
		/// </summary>
		private byte[] m_data;

		public POWER_BROADCAST(int size)
		{
			m_data = new byte[size];
		}

		/// <summary>
		/// Returns the buffer itself, so filling it in place updates every property below.
		/// </summary>
		public byte[] Data
		{
			get { return m_data; }
		}
	
		/// <summary>
		/// Retrieve the message type from the power broadcast structure
		/// </summary>
		public PowerEventType Message
		{
			get { return (PowerEventType) BitConverter.ToInt32(m_data, 0); }
		}

		/// <summary>
		/// Retrieve the flags from the power broadcast structure
		/// </summary>
		public PowerState Flags
		{
			get { return (PowerState) BitConverter.ToInt32(m_data, 4); }
		}

		/// <summary>
		/// Retrieve the length of the power state data
		/// </summary>
		public int Length
		{
			get { return BitConverter.ToInt32(m_data, 8); }
		}

		/// <summary>
		/// Retrieve the power state data
		/// </summary>
		public byte[] SystemPowerState
		{
			get
			{
				// The buffer must hold at least 12 + Length bytes, or BlockCopy throws.
				byte[] systemPowerState = new byte[Length];
				Buffer.BlockCopy(m_data, 12, systemPowerState, 0, Length);

				return systemPowerState;
			}
		}
	}
}
