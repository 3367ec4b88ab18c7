/*
 * Runs SQL with positional arguments and maps the first column of the result to T. ValueQuery
 * returns every row as an array, ValueSingle requires at least one row, and ValueSingleOrDefault
 * falls back to default(T). Each public form prepares the command with
 * ExecuteCommandExtension.prepairCommand, logs it, and reads through read. read picks one
 * converter from options.ValueConverterFactory for the column's field type and applies it to each
 * row. The single-value forms go through readSingle or readSingleOrDefault, which request one row
 * and stop after the first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace IvyOrm
{
	public static class ValueQueryExtension
	{
		public static T[] ValueQuery<T>(this DbConnection connection, string commandText,
			params object[] args)
		{
			return ValueQuery<T>(connection, new IvyOrmOptions(), commandText, args);
		}

		public static T[] ValueQuery<T>(this DbTransaction transaction, string commandText,
			params object[] args)
		{
			return ValueQuery<T>(transaction, new IvyOrmOptions(), commandText, args);
		}

		/// <summary>
		/// Unlike the other full overloads here, this one creates the command and builder from the
		/// connection itself rather than from options.DbProviderFactory.
		/// </summary>
		public static T[] ValueQuery<T>(this DbConnection connection, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			options = IvyOrmOptions.Defaults(connection, options);

			using (DbCommand command = connection.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = connection.GetFactory().CreateCommandBuilder())
				{
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 1879045,
						"ValueQuery with the following command: \n" + command.CommandText);

					// The reader is fully consumed inside this method, so the returned array is
					// complete before the reader and command are disposed.
					using (DbDataReader reader = command.ExecuteReader())
					{
						return read<T>(options, reader, false);
					}
				}
			}
		}

		public static T[] ValueQuery<T>(this DbTransaction transaction, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			if (transaction.Connection == null)
			{
				throw new ArgumentException("connection property must be set", "transaction");
			}

			options = IvyOrmOptions.Defaults(transaction.Connection, options);

			// A command created by the factory has no connection, hence the explicit Connection
			// and Transaction assignments before it is prepared.
			using (DbCommand command = options.DbProviderFactory.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = options.DbProviderFactory.CreateCommandBuilder())
				{
					command.Connection = transaction.Connection;
					command.Transaction = transaction;
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 1879045,
						"ValueQuery with the following command: \n" + command.CommandText);
					using (DbDataReader reader = command.ExecuteReader())
					{
						return read<T>(options, reader, false);
					}
				}
			}
		}

		/// <summary>
		/// Extra rows are ignored rather than rejected; only the first row is read.
		/// </summary>
		public static T ValueSingle<T>(this DbConnection connection, string commandText,
			params object[] args)
		{
			return ValueSingle<T>(connection, new IvyOrmOptions(), commandText, args);
		}

		public static T ValueSingle<T>(this DbTransaction transaction, string commandText, params object[] args)
		{
			return ValueSingle<T>(transaction, new IvyOrmOptions(), commandText, args);
		}

		public static T ValueSingle<T>(this DbConnection connection, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			options = IvyOrmOptions.Defaults(connection, options);

			using (DbCommand command = options.DbProviderFactory.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = options.DbProviderFactory.CreateCommandBuilder())
				{
					command.Connection = connection;
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 1879045,
						"ValueSingle with the following command: \n" + command.CommandText);

					return readSingle<T>(options, command);
				}
			}
		}

		public static T ValueSingle<T>(this DbTransaction transaction, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			if (transaction.Connection == null)
			{
				throw new ArgumentException("connection property must be set", "transaction");
			}

			options = IvyOrmOptions.Defaults(transaction.Connection, options);

			using (DbCommand command = options.DbProviderFactory.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = options.DbProviderFactory.CreateCommandBuilder())
				{
					command.Connection = transaction.Connection;
					command.Transaction = transaction;
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 1879045,
						"ValueSingle with the following command: \n" + command.CommandText);
					return readSingle<T>(options, command);
				}
			}
		}



		public static T ValueSingleOrDefault<T>(this DbConnection connection, string commandText,
			params object[] args)
		{
			return ValueSingleOrDefault<T>(connection, new IvyOrmOptions(), commandText, args);
		}

		public static T ValueSingleOrDefault<T>(this DbTransaction transaction, string commandText, params object[] args)
		{
			return ValueSingleOrDefault<T>(transaction, new IvyOrmOptions(), commandText, args);
		}

		/// <summary>
		/// The preparation matches ValueSingle; only the handling of an empty result differs, in
		/// readSingleOrDefault.
		/// </summary>
		public static T ValueSingleOrDefault<T>(this DbConnection connection, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			options = IvyOrmOptions.Defaults(connection, options);

			using (DbCommand command = options.DbProviderFactory.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = options.DbProviderFactory.CreateCommandBuilder())
				{
					command.Connection = connection;
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 0,
						"ValueSingleOrDefault with the following command: \n" + command.CommandText);
				return readSingleOrDefault<T>(options, command);
				}
			}
		}

		public static T ValueSingleOrDefault<T>(this DbTransaction transaction, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			if (transaction.Connection == null)
			{
				throw new ArgumentException("connection property must be set", "transaction");
			}

			options = IvyOrmOptions.Defaults(transaction.Connection, options);

			using (DbCommand command = options.DbProviderFactory.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = options.DbProviderFactory.CreateCommandBuilder())
				{
					command.Connection = transaction.Connection;
					command.Transaction = transaction;
					ExecuteCommandExtension.prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 0,
						"ValueSingleOrDefault with the following command: \n" + command.CommandText);

					return readSingleOrDefault<T>(options, command);
				}
			}
		}

		/// <summary>
		/// The converter is chosen once, from the first column's declared field type and before any
		/// row is read, so every row goes through the same conversion. For example, an int column
		/// read as long uses GetFromDatabaseConverter(typeof(int), typeof(long)). Columns after the
		/// first are ignored.
		/// </summary>
		private static T[] read<T>(IvyOrmOptions options, DbDataReader reader, bool single)
		{
			ValueConverterFactory converterFactory = options.ValueConverterFactory;

			Type storageType = reader.GetFieldType(0);
			Type type = typeof(T);

			Converter<object, object> converter = converterFactory.GetFromDatabaseConverter(storageType, type);

			// A missing converter means there is no supported mapping from the column type to T,
			// and this throws even when the result has no rows.
			if (converter == null)
			{
				throw new NotSupportedException("Converter not available for " + storageType.FullName + " to " + type.FullName + " conversion");
			}

			List<T> output = new List<T>();
			while (reader.Read())
			{
				object value = reader[0];
				// DBNull is changed to null so converters see a single null form; if the converter
				// returns null for a non-nullable value type T, the cast below throws.
				if (value == DBNull.Value)
				{
					value = null;
				}

				output.Add((T)converter(value));

				// The single flag stops the loop after one row; read never requires a minimum
				// count, so an empty result gives an empty array.
				if (single)
				{
					break;
				}
			}
			return output.ToArray();
		}

		private static T readSingle<T>(IvyOrmOptions options, DbCommand command)
		{
			// CommandBehavior.SingleRow lets the provider fetch only one row, and read with single
			// set to true stops after the first row in any case.
			using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
			{
				T[] output = read<T>(options, reader, true);
				if (output.Length == 0)
				{
					// The error is logged before it is thrown, so the failure appears in the trace
					// after the command the caller logged.
					IvyOrmException ex = new IvyOrmException("Expecting one or more results, no results returned");
					Logging.Log(options, TraceEventType.Error, 0, ex.Message, ex);
					throw ex;
				}

				return output[0];
			}
		}

		private static T readSingleOrDefault<T>(IvyOrmOptions options, DbCommand command)
		{
			using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
			{
				T[] output = read<T>(options, reader, true);
				if (output.Length == 0)
				{
					// An empty result gives default(T): null for reference and nullable types, and
					// zero for numeric types. A row holding NULL is instead passed to the
					// converter as null.
					return default(T);
				}

				return output[0];
			}
		}
	}
}
