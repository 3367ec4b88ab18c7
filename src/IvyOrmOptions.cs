using System.Data.Common;
using System.Diagnostics;

namespace IvyOrm
{
	/// <summary>
	/// Settings for the extension methods; what is left unset is filled in by Defaults.
	/// </summary>
	public class IvyOrmOptions
	{
		public DbProviderFactory DbProviderFactory { get; set; }

		public ValueConverterFactory ValueConverterFactory { get; set; }

		/// <summary>
		/// Receives every command's text and errors; null writes nothing.
		/// </summary>
		public TraceSource TraceSource { get; set; }

		/// <summary>
		/// Returns a new options object with the caller's values, the connection's factory and a
		/// new ValueConverterFactory where they are unset. The caller's object is not changed.
		/// </summary>
		public static IvyOrmOptions Defaults(DbConnection connection, IvyOrmOptions options)
		{
			options = options ?? new IvyOrmOptions();

			return new IvyOrmOptions
			{
				DbProviderFactory = options.DbProviderFactory ?? connection.GetFactory(),
				ValueConverterFactory = options.ValueConverterFactory ?? new ValueConverterFactory(),
				TraceSource = options.TraceSource
			};
		}
	}
}
