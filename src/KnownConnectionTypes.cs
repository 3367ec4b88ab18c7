namespace IvyOrm
{
	/// <summary>
	/// Type names of connections that need special handling, compared with connection.GetType().Name.
	/// </summary>
	internal static class KnownConnectionTypes
	{
		public const string FbConnection = "FbConnection";
	}
}
