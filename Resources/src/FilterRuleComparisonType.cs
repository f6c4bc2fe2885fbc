/*
 * Lists the comparisons a filter rule can apply. The thirteen members from NONE through
 * NOT_CONTAINS carry a Description holding their operator text, such as "<=" for LESSER_EQUAL; the
 * members after them have none.
 */
using System.ComponentModel;

namespace Resources.Types
{
	/// <summary>
	/// Comparison to apply when evaluating ExtensionSize filter rules, e.g ( ... &lt; 2 kb ).
	/// </summary>
	public enum FilterRuleComparisonType
	{
		[Description("")]        
        NONE,
		/// <summary>
		/// Values are implicit and count up from NONE at 0, so EQUALS is 1, and inserting a member
		/// renumbers every member after it.
		/// </summary>
		[Description("==")]      
        EQUALS,
		[Description("!=")]      
        NOT_EQUALS,
		[Description("<")]       
        LESS_THAN,
		[Description("<=")]      
        LESSER_EQUAL,
		[Description(">")]       
        GREATER_THAN,
		[Description(">=")]      
        GREATER_EQUAL,
		[Description("startswith")]       
        STARTSWITH,
		/// <summary>
		/// For the text comparisons, each negated member's text is its positive partner's with a
		/// leading "!".
		/// </summary>
		[Description("!startswith")]      
        NOT_STARTSWITH,
		[Description("endswith")]      
        ENDSWITH,
		[Description("!endswith")]       
        NOT_ENDSWITH,
		[Description("contains")]       
        CONTAINS,
		[Description("!contains")]      
        NOT_CONTAINS,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        DoesFileContain,
        DoesFileEnd,
        DoesFileNotContain,
        DoesFileNotEnd,
        DoesFileRootNotStarts,
        DoesFileRootStarts,
        DoesFolderContain,
        DoesFolderEnd,
        DoesFolderNotContain,
        DoesFolderNotEnd,
        DoesFolderRootNotStarts,
        DoesFolderRootStarts,
        /// <summary>
        /// Lookups of Description text find no attribute here or on the other members below.
        /// </summary>
        EXCEPT,
        INCLUDE,
        IsHidden,
        IsInWhiteListFileNameExtension,
        IsInWhiteListFileNameWildCard,
        IsNotHidden,
        IsNotInBlackListFileNameExtension,
        IsNotInBlackListFileNameWildCard
	}
}
