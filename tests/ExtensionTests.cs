/*
 * Runs IvyOrm's connection and transaction extension methods against a live PostgreSQL named by
 * BACKEND_CONNECTION, checking argument binding, reading, value conversion, single-row rules and
 * logging. Each database test gets its own connection from open(), which seeds a temp item table
 * with three rows, so no test sees another's writes. Other tests check provider placeholders and
 * command preparation without a server. A stub connection checks that a connection type the
 * library rejects fails before any command is made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using BackEnd.Tests.Firebird;
using IvyOrm;
using Npgsql;
using Xunit;

namespace BackEnd.Tests
{
	public class ExtensionTests
	{
		/// <summary>
		/// The temp table belongs to this session only, and the caller owns and disposes the open
		/// connection. The seed rows are (1, one, NULL), (2, two, b) and (3, three, c).
		/// </summary>
		private static NpgsqlConnection open()
		{
			string connectionString = Environment.GetEnvironmentVariable("BACKEND_CONNECTION");
			if (string.IsNullOrEmpty(connectionString))
			{
				throw new InvalidOperationException("BACKEND_CONNECTION is not set: run the tests through ./with-postgres");
			}

			NpgsqlConnection connection = new NpgsqlConnection(connectionString);
			connection.Open();
			connection.ExecuteNonQuery("create temp table item (id int, name text, note text)");
			connection.ExecuteNonQuery("insert into item values (1, 'one', null), (2, 'two', 'b'), (3, 'three', 'c')");
			return connection;
		}

		[Fact]
		public void ExecuteNonQuery_BindsArgumentsNullAndEscapedAt()
		{
			using (NpgsqlConnection connection = open())
			{
				// @@ is expected to come through as a literal @, so row 5 gets the name x@y, and a
				// null argument binds as SQL NULL. Two rows are inserted in one statement.
				int affected = connection.ExecuteNonQuery("insert into item values (@0, @1, @2), (@3, 'x@@y', null)", 4, "four", null, 5);

				Assert.Equal(2, affected);
				Assert.Equal(new[] { "four", "x@y" }, connection.ValueQuery<string>("select name from item where id > 3 order by id"));
				// PostgreSQL's count(*) is bigint, so the boxed result is a long, hence 1L.
				Assert.Equal(1L, connection.ExecuteScalar("select count(*) from item where id = 4 and note is null"));

				using (DbTransaction transaction = connection.BeginTransaction())
				{
					Assert.Equal(1, transaction.ExecuteNonQuery("insert into item values (@0, @1, null)", 6, "six"));
					Assert.Equal(6L, transaction.ExecuteScalar("select count(*) from item"));
					// Rolling back removes row 6, so the count drops to 5: three seeded rows plus
					// rows 4 and 5.
					transaction.Rollback();
				}
				Assert.Equal(5L, connection.ExecuteScalar("select count(*) from item"));
			}
		}

		[Fact]
		public void ExecuteReader_ReadsRowsOnConnectionAndTransaction()
		{
			using (NpgsqlConnection connection = open())
			{
				List<string> rows = new List<string>();
				using (DbDataReader reader = connection.ExecuteReader("select id, name from item where id < @0 order by id", 3))
				{
					while (reader.Read())
					{
						rows.Add(reader.GetInt32(0) + ":" + reader.GetString(1));
					}
				}
				using (DbTransaction transaction = connection.BeginTransaction())
				{
					// This overload takes a CommandBehavior before the text. The filter id = 3
					// must give exactly one row.
					using (DbDataReader reader = transaction.ExecuteReader(CommandBehavior.Default, "select id, name from item where id = @0", 3))
					{
						Assert.True(reader.Read());
						rows.Add(reader.GetInt32(0) + ":" + reader.GetString(1));
						Assert.False(reader.Read());
					}
				}

				Assert.Equal(new[] { "1:one", "2:two", "3:three" }, rows);
			}
		}

		[Fact]
		public void ExecuteScalar_ReturnsValueForArgument()
		{
			using (NpgsqlConnection connection = open())
			{
				Assert.Equal("two", connection.ExecuteScalar("select name from item where id = @0", 2));
			}
		}

		[Fact]
		public void ValueQuery_ReadsFirstColumnConvertingAndNulls()
		{
			using (NpgsqlConnection connection = open())
			{
				// Only the first column is read; the id column is ignored.
				Assert.Equal(new[] { "three", "two", "one" }, connection.ValueQuery<string>("select name, id from item order by id desc"));
				// count(*) comes back as a long, and ValueConverterFactory converts it to int
				// through Convert.ChangeType because both types are IConvertible.
				Assert.Equal(new[] { 3 }, connection.ValueQuery<int>("select count(*) from item"));
				// Row 1's note is NULL. string accepts null, so the result is null rather than an
				// error.
				Assert.Equal(new string[] { null }, connection.ValueQuery<string>("select note from item where id = 1"));

				using (DbTransaction transaction = connection.BeginTransaction())
				{
					// nullif turns id 1 into NULL, and int? accepts it. The argument 3 limits the
					// rows to ids 1 and 2.
					Assert.Equal(new int?[] { null, 2 }, transaction.ValueQuery<int?>("select nullif(id, 1) from item where id < @0 order by id", 3));
				}
			}
		}

		[Fact]
		public void ValueSingle_TakesFirstRowAndThrowsWhenNone()
		{
			using (NpgsqlConnection connection = open())
			{
				Assert.Equal("one", connection.ValueSingle<string>("select name from item order by id"));
				// No row has id 9, so ValueSingle has nothing to return and throws.
				Assert.Throws<IvyOrmException>(() => connection.ValueSingle<string>("select name from item where id = @0", 9));

				using (DbTransaction transaction = connection.BeginTransaction())
				{
					// In descending order the first row is id 3.
					Assert.Equal(3, transaction.ValueSingle<int>("select id from item order by id desc"));
				}
			}
		}

		[Fact]
		public void ValueSingleOrDefault_ReturnsValueOrDefault()
		{
			using (NpgsqlConnection connection = open())
			{
				Assert.Equal(2, connection.ValueSingleOrDefault<int>("select id from item where name = @0", "two"));
				// No row matches, so default(int), 0, is returned instead of throwing.
				Assert.Equal(0, connection.ValueSingleOrDefault<int>("select id from item where name = @0", "none"));

				using (DbTransaction transaction = connection.BeginTransaction())
				{
					Assert.Null(transaction.ValueSingleOrDefault<string>("select name from item where id = @0", 9));
				}
			}
		}

		[Fact]
		public void GetFactory_FindsProviderFactoryOnce()
		{
			using (NpgsqlConnection connection = new NpgsqlConnection())
			{
				// Both calls must return the provider's single shared factory instance.
				Assert.Same(NpgsqlFactory.Instance, connection.GetFactory());
				Assert.Same(NpgsqlFactory.Instance, connection.GetFactory());
			}
		}

		[Fact]
		public void GetParameterPlaceholder_AsksProviderBuilder()
		{
			using (DbCommandBuilder commandBuilder = NpgsqlFactory.Instance.CreateCommandBuilder())
			{
				// The builder names index 2 as @p2, the same form the rewritten command text uses.
				Assert.Equal("@p2", commandBuilder.GetParameterPlaceholder(2));
			}
		}

		[Fact]
		public void Logging_WritesCommandsAndErrorsToTraceSource()
		{
			KeepingListener listener = new KeepingListener();
			// SourceLevels.All lets Information events through, as well as errors.
			TraceSource traceSource = new TraceSource("BackEnd.Tests", SourceLevels.All);
			traceSource.Listeners.Add(listener);
			IvyOrmOptions options = new IvyOrmOptions { TraceSource = traceSource };

			using (NpgsqlConnection connection = open())
			{
				connection.ExecuteScalar(options, "select @0::int", 1);
				Assert.Throws<IvyOrmException>(() => connection.ValueSingle<int>(options, "select id from item where id = 9"));
			}

			// The logged text is the rewritten command, so @0 shows as @p0.
			Assert.Equal(TraceEventType.Information, listener.Events[0].Key);
			Assert.EndsWith("select @p0::int", listener.Events[0].Value);
			Assert.Equal(TraceEventType.Information, listener.Events[1].Key);
			// Event 1 is the ValueSingle command; the error for the empty result is logged before
			// the exception reaches Assert.Throws.
			Assert.Equal(TraceEventType.Error, listener.Events[2].Key);
			Assert.StartsWith("Expecting one or more results", listener.Events[2].Value);
			Assert.Equal(3, listener.Events.Count);
		}

		[Fact]
		public void PrepareCommand_RejectsBadTextAndLeavesCommandAsItWas()
		{
			using (DbCommand command = NpgsqlFactory.Instance.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = NpgsqlFactory.Instance.CreateCommandBuilder())
				{
					// A valid call sets the text to select @p0 and adds one parameter. The two
					// failing calls below must leave that state unchanged.
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, "select @0", new object[] { 1 });

					// A bare @ with no digits is rejected, and so is @1 when only one argument is
					// given.
					Assert.Throws<FormatException>(() => ExecuteCommandExtension.prepairCommand(command, commandBuilder, "select @ from item", new object[0]));
					Assert.Throws<FormatException>(() => ExecuteCommandExtension.prepairCommand(command, commandBuilder, "select @0, @1", new object[] { 1 }));

					Assert.Equal("select @p0", command.CommandText);
					Assert.Single(command.Parameters);
				}
			}
		}

		[Fact]
		public void FirebirdAndUnknownConnections_AreNotSupported()
		{
			// Every member of the stub that would reach a database throws NotImplementedException,
			// so a NotSupportedException shows the type-name check ran before any command was
			// created.
			using (FbConnection connection = new FbConnection())
			{
				NotSupportedException readerError = Assert.Throws<NotSupportedException>(() => connection.ExecuteReader("select 1"));
				Assert.Contains("Firebird", readerError.Message);

				// The stub's namespace has no provider factory, so the factory lookup fails.
				NotSupportedException factoryError = Assert.Throws<NotSupportedException>(() => connection.GetFactory());
				Assert.Contains("no factories found", factoryError.Message);
			}
		}

		[Fact]
		public void ValueQuery_RejectsUnconvertibleTypeAndNullIntoValueType()
		{
			using (NpgsqlConnection connection = open())
			{
				// Neither type is assignable from int, and Guid is not IConvertible, so
				// GetFromDatabaseConverter returns null for int to Guid.
				Assert.Throws<NotSupportedException>(() => connection.ValueQuery<Guid>("select id from item"));
				// int does not accept null, so the converter throws InvalidCastException on row
				// 1's NULL note.
				Assert.Throws<InvalidCastException>(() => connection.ValueQuery<int>("select note from item where id = 1"));
			}
		}

		/// <summary>
		/// Keeps the event type and message of each TraceEvent in order. Write and WriteLine do
		/// nothing, so plain text output is not recorded.
		/// </summary>
		private class KeepingListener : TraceListener
		{
			public List<KeyValuePair<TraceEventType, string>> Events = new List<KeyValuePair<TraceEventType, string>>();

			public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
			{
				Events.Add(new KeyValuePair<TraceEventType, string>(eventType, message));
			}

			public override void Write(string message)
			{
			}

			public override void WriteLine(string message)
			{
			}
		}
	}
}

namespace BackEnd.Tests.Firebird
{
	/// <summary>
	/// A connection that only carries Firebird's type name, in a namespace with no DbProviderFactory.
	/// </summary>
	public class FbConnection : DbConnection
	{
		public override string ConnectionString { get; set; }
		public override string Database => throw new NotImplementedException();
		public override string DataSource => throw new NotImplementedException();
		public override string ServerVersion => throw new NotImplementedException();
		/// <summary>
		/// Always reports Closed, and Close does nothing, so disposing the stub in a using block
		/// does not throw.
		/// </summary>
		public override ConnectionState State => ConnectionState.Closed;
		public override void ChangeDatabase(string databaseName) => throw new NotImplementedException();
		public override void Close() { }
		public override void Open() => throw new NotImplementedException();
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotImplementedException();
		protected override DbCommand CreateDbCommand() => throw new NotImplementedException();
	}
}
