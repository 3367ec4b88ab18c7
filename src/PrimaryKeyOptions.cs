using System;

namespace IvyOrm
{
	/// <summary>
	/// Specifies the behavior of Insert, Update, and Upsert when processing primary keys
	/// </summary>
	[Flags]
	public enum PrimaryKeyOptions
	{
		/// <summary>
		/// Default behavior, do not modify the primary key
		/// </summary>
		None = 0,

		/// <summary>
		/// For insert, ask the database server (provider) for the inserted (new) key value returned from inserting the record
		/// </summary>
		ReturnKeyValueOnInsert = 0x1,

		/// <summary>
		/// Exclude the primary key from the insert statement
		/// </summary>
		ExcludeFromInsert = 0x2,

		/// <summary>
		/// included the primary key in the insert statement
		/// </summary>
		IncludeInInsert = 0x4
	}
}
