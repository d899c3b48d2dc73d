/*
 * Reference kinds with Description keys; User's Description is "name", not "user".
 */
using System.ComponentModel;

namespace ArmCross.Services.ReferenceService
{
	public enum ReferenceType
	{
		[Description("command")]
		Command,

		[Description("name")]
		User,

        [Description("operators_on_site")]
        SiteUsers
	}
}
