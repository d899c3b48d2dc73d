/*
 * Distinguishes single from multiple reference tasks; Single is value 0 and the default.
 */
using System;

namespace ArmCross.Services.ReferenceService
{
	public enum ReferenceTaskType
	{
		Single,

		Multiple
	}
}
