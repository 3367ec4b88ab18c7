/*
 * Opens a PostgreSQL connection from BACKEND_CONNECTION, creates a temp book table and inserts
 * three rows in one transaction through IvyOrm's extension methods, with arguments bound to the
 * @0, @1, @2 markers by position. It then reads the rows back as a title list, a single title, a
 * scalar count and a raw reader.
 */
using System;
using System.Data.Common;
using IvyOrm;
using Npgsql;

namespace Example
{
	/// <summary>
	/// Stores a few books in PostgreSQL and reads them back; run it with
	/// ./with-postgres dotnet run --project example
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			using (NpgsqlConnection connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_CONNECTION")))
			{
				connection.Open();
				// A temp table lives only in this connection's session, so every later call must
				// use this same connection.
				connection.ExecuteNonQuery("create temp table book (id int primary key, title text, year int)");

				using (DbTransaction transaction = connection.BeginTransaction())
				{
					transaction.ExecuteNonQuery("insert into book values (@0, @1, @2)", 1, "Dune", 1965);
					transaction.ExecuteNonQuery("insert into book values (@0, @1, @2)", 2, "Neuromancer", 1984);
					transaction.ExecuteNonQuery("insert into book values (@0, @1, @2)", 3, "Hyperion", 1989);
					// Without Commit the inserts would be rolled back when the transaction is
					// disposed, and the queries below would find no rows.
					transaction.Commit();
				}

				Console.WriteLine("Titles: " + string.Join(", ", connection.ValueQuery<string>("select title from book order by id")));
				// Only the first row's value is taken, so ordering by year gives the earliest
				// year: Dune, from 1965.
				Console.WriteLine("Oldest: " + connection.ValueSingle<string>("select title from book order by year"));
				// 1970 binds to @0; 1984 and 1989 are later, so this prints 2.
				Console.WriteLine("Books after 1970: {0}", connection.ExecuteScalar("select count(*) from book where year > @0", 1970));

				using (DbDataReader reader = connection.ExecuteReader("select id, title, year from book order by id"))
				{
					while (reader.Read())
					{
						Console.WriteLine("{0}: {1} ({2})", reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2));
					}
				}
			}
		}
	}
}
