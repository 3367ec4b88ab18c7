using System;

namespace IvyOrm
{
	/// <summary>
	/// Adjusts the columns accepted by the Insert, Update, and Upsert methods when working with a table
	/// </summary>
	[Flags]
	public enum TableOptions
	{
		/// <summary>
		/// Use all available columns, must be the actual columns in the database
		/// </summary>
		None = 0,
		/// <summary>
		/// ColumnsOptIn and ColumnsOptOut are separate bits and can both be set.
		/// </summary>
		ColumnsOptIn = 0x1,
		ColumnsOptOut = 0x2
	}
}
