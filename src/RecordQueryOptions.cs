using System;

namespace IvyOrm
{
	/// <summary>
	/// Adjusts the behavior of Query and RecordSingle when using untyped return values
	/// </summary>
	[Flags]
	public enum RecordQueryOptions
	{
		/// <summary>
		/// Standard behavior;
		/// No single record behavior,
		/// Unknown fields are allowed
		/// No required fields, and all returned fields have values set
		/// </summary>
		None = 0,

		/// <summary>
		/// Query single return only the first row even if more exist, however if no rows are returned an error is raise
		/// </summary>
		SingleRow = 0x1,

		/// <summary>
		/// Throw an error if record has fields not defined in the result set being read
		/// </summary>
		ThrowErrorOnExtraFields = 0x2,

		/// <summary>
		/// Throw an error if attempting to read record with fields that are not part of the result set being read
		/// </summary>
		ThrowErrorOnMissingFields = 0x4
	}
}
