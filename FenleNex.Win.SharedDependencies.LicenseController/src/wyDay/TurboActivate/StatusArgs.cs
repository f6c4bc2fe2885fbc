/*
 * Event argument class carrying one TA_TrialStatus value that handlers can read or replace.
 */
using System;

namespace wyDay.TurboActivate
{
	public class StatusArgs : EventArgs
	{
		/// <summary>
		/// Backing field for Status; it starts at the default value of TA_TrialStatus.
		/// </summary>
		private TA_TrialStatus status;

		public TA_TrialStatus Status
		{
			get { return status; }
			set { status = value; }
		}
	}
}
