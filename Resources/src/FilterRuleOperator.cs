/*
 * Joins filter rules; NONE has an empty Description, so it shows as blank.
 */
using System.ComponentModel;

namespace Resources.Types
{
	public enum FilterRuleOperator
	{
		[Description("")]      
        NONE,
		[Description("and")]   
        AND,
		[Description("or")]    
        OR
	}
}
