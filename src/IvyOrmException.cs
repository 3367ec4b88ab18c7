using System;

namespace IvyOrm
{
	/// <summary>
	/// Raised when a command's result is not what the call expects, such as ValueSingle finding no row.
	/// </summary>
	public class IvyOrmException : Exception
	{
		public IvyOrmException(string message)
			: base(message)
		{
		}
	}
}
