/*
 * Logging contract: Print takes a message, an optional tag and a canPrint switch.
 */
using System;

namespace ArmCross.Services.LogService
{
	public interface ILogService
	{
		void Print(String message, String? tag = null,bool canPrint = true);
	}
}
