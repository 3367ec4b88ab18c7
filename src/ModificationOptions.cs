using System;

namespace IvyOrm
{
	/// <summary>
	/// Adapts the behavior when executing the Insert, Update, or Upsert methods
	/// </summary>
	[Flags]
	public enum ModificationOptions
	{
		/// <summary>
		/// Values may be combined. UppercaseIdentifiers and LowercaseIdentifiers are separate bits,
		/// so nothing here stops both being set together.
		/// </summary>
		None = 0,

		/// <summary>
		/// Use the capitalization provided by the DbProviderFactory when referencing tables and fields.
		/// </summary>
		ProviderDefault = 0x1,

		/// <summary>
		/// Capitalize table and field names when writing SQL
		/// </summary>
		UppercaseIdentifiers = 0x2,

		/// <summary>
		/// Lowercase table and field names when writing SQL
		/// </summary>
		LowercaseIdentifiers = 0x4,

		/// <summary>
		/// Don't throw exception when update or delete affects no records, normally two exceptions 
		/// may be thrown when IvyOrm detects that 0 rows were updated or deleted.
		/// 
		/// First, an error is thrown when the command fails to modify any records, meaning the where clause did not match anything, or 
		/// the record does not exist.
		/// 
		/// Second, an error is thrown when a version column is implemented, and was not matched by the update statement.  In this case
		/// the primary key value did match a record, but the version did not match the expected value.  This indicates the data was
		/// modified by some other process since the application loaded the data.
		/// 
		/// If either of these conditions should not raise an exception, specify this option and no exceptions will be thrown, respecitive
		/// of what happens when executing updates and deletes.
		/// 
		/// See Also: IvyOrmException
		/// </summary>
		DoNotThrowExceptionOnNoRecordsUpdated = 0x8
	}
}
