/*
 * Runs SQL text with positional @n arguments against a DbConnection or a DbTransaction's
 * connection, and returns an affected-row count, a reader or a scalar. Each short overload creates
 * new IvyOrmOptions and forwards to a full overload. A full overload checks its input, resolves
 * options through IvyOrmOptions.Defaults, creates a command plus the provider's command builder
 * via GetFactory, and passes both to prepairCommand. The rewritten text is then logged and
 * executed, and the transaction forms also attach the transaction to the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IvyOrm
{
	public static class ExecuteCommandExtension
	{
		public static int ExecuteNonQuery(this DbConnection connection, string commandText, params object[] args)
		{
			return ExecuteNonQuery(connection, new IvyOrmOptions(), commandText, args);
		}

		public static int ExecuteNonQuery(this DbTransaction transaction, string commandText, params object[] args)
		{
			return ExecuteNonQuery(transaction, new IvyOrmOptions(), commandText, args);
		}

		/// <summary>
		/// A transaction with no Connection is rejected up front, because both the command and the
		/// provider factory are taken from that connection.
		/// </summary>
		public static int ExecuteNonQuery(this DbTransaction transaction, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}
			if (transaction.Connection == null)
			{
				throw new ArgumentException("must have the connection property set", "transaction");
			}

			options = IvyOrmOptions.Defaults(transaction.Connection, options);

			DbConnection connection = transaction.Connection;

			using (DbCommand command = connection.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = connection.GetFactory().CreateCommandBuilder())
				{
					// The transaction is assigned before execution so the statement runs inside
					// the caller's transaction.
					command.Transaction = transaction;

					prepairCommand(command, commandBuilder, commandText, args);
					// Logging happens after prepairCommand, so the message shows the provider
					// placeholders rather than the @n tokens, and no argument values are logged.
					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteNonQuery with the following command:\n" + command.CommandText);

					return command.ExecuteNonQuery();
				}
			}
		}

		public static int ExecuteNonQuery(this DbConnection connection, IvyOrmOptions options, string commandText, params object[] args)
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
					prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteNonQuery with the following command:\n" + command.CommandText);

					return command.ExecuteNonQuery();
				}
			}
		}

		public static DbDataReader ExecuteReader(this DbConnection connection, CommandBehavior behavior, string commandText, params object[] args)
		{
			return ExecuteReader(connection, new IvyOrmOptions(), behavior, commandText, args);
		}

		public static DbDataReader ExecuteReader(this DbConnection connection, string commandText, params object[] args)
		{
			return ExecuteReader(connection, new IvyOrmOptions(), CommandBehavior.Default, commandText, args);
		}

		public static DbDataReader ExecuteReader(this DbTransaction transaction, string commandText, params object[] args)
		{
			return ExecuteReader(transaction, new IvyOrmOptions(), CommandBehavior.Default, commandText, args);
		}

		public static DbDataReader ExecuteReader(this DbTransaction transaction, CommandBehavior behavior, string commandText, params object[] args)
		{
			return ExecuteReader(transaction, new IvyOrmOptions(), behavior, commandText, args);
		}

		public static DbDataReader ExecuteReader(this DbConnection connection, IvyOrmOptions options, CommandBehavior behavior, string commandText, params object[] args)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			// Firebird connections are recognized only by the short Name of the runtime type
			// matching KnownConnectionTypes.FbConnection, and are refused before any command is
			// created.
			if (connection.GetType().Name == KnownConnectionTypes.FbConnection)
			{
				throw new NotSupportedException("Execute Reader is not supported for Firebird Connections. (02CB7395)");
			}


			options = IvyOrmOptions.Defaults(connection, options);

			using (DbCommand command = connection.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = connection.GetFactory().CreateCommandBuilder())
				{
					prepairCommand(command, commandBuilder, commandText, args);

					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteReader with the following command:\n" + command.CommandText);

					// The caller owns the returned reader and must dispose it; behavior goes
					// straight to the provider, so for example CommandBehavior.CloseConnection
					// closes the connection when the reader closes.
					return command.ExecuteReader(behavior);
				}
			}
		}

		public static DbDataReader ExecuteReader(this DbTransaction transaction, IvyOrmOptions options, CommandBehavior behavior, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			if (transaction.Connection == null)
			{
				throw new ArgumentException("must have the connection property set", "transaction");
			}

			DbConnection connection = transaction.Connection;

			options = IvyOrmOptions.Defaults(connection, options);

			// Unlike the connection form, Defaults runs before this Firebird check, so options are
			// resolved even for a connection that is then refused.
			if (connection.GetType().Name == KnownConnectionTypes.FbConnection)
			{
				throw new NotSupportedException("Execute Reader is not supported for Firebird Connections. (02CB7395)");
			}
			
			using (DbCommand command = connection.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = connection.GetFactory().CreateCommandBuilder())
				{
					command.Transaction = transaction;
					prepairCommand(command, commandBuilder, commandText, args);

					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteReader with the following command:\n" + command.CommandText);

					return command.ExecuteReader(behavior);
				}
			}
		}

		public static object ExecuteScalar(this DbConnection connection, string commandText, params object[] args)
		{
			return ExecuteScalar(connection, new IvyOrmOptions(), commandText, args);
		}

		public static object ExecuteScalar(this DbTransaction transaction, string commandText, params object[] args)
		{
			return ExecuteScalar(transaction, new IvyOrmOptions(), commandText, args);
		}

		public static object ExecuteScalar(this DbConnection connection, IvyOrmOptions options, string commandText, params object[] args)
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

					prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteScalar with the following command:\n" + command.CommandText);

					// Returns the provider's raw value: in ADO.NET that is null when there are no
					// rows and DBNull.Value for a NULL cell, and neither is converted here.
					return command.ExecuteScalar();
				}
			}
		}

		public static object ExecuteScalar(this DbTransaction transaction, IvyOrmOptions options, string commandText, params object[] args)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			if (transaction.Connection == null)
			{
				throw new ArgumentException("must have the connection property set", "transaction");
			}

			DbConnection connection = transaction.Connection;

			options = IvyOrmOptions.Defaults(connection, options);

			using (DbCommand command = connection.CreateCommand())
			{
				using (DbCommandBuilder commandBuilder = connection.GetFactory().CreateCommandBuilder())
				{
					command.Transaction = transaction;
					prepairCommand(command, commandBuilder, commandText, args);
					Logging.Log(options, TraceEventType.Information, 0,
						"ExecuteScalar with the following command:\n" + command.CommandText);

					return command.ExecuteScalar();
				}
			}
		}

		internal static void prepairCommand(DbCommand command, DbCommandBuilder commandBuilder, string commandText, object[] args)
		{
			List<DbParameter> parameters;
			string new_script;

			{
				// Holds the highest ordinal found in the text. It stays -1 when there are no @n
				// tokens, so any number of args, including zero, passes the count check.
				int maxVar = -1;
				new_script = "";
				// Splitting on @@ first keeps an escaped pair from being read as a token; "@@@0"
				// splits into "" and "@0", which gives a literal @ followed by placeholder 0.
				string[] param_arr = Regex.Split(commandText, @"\@\@");
				for (int i = 0; i < param_arr.Length; i++)
				{
					string command_part = param_arr[i];
					if (i != 0)
					{
						new_script = new_script + "@";
					}
					// The pattern allows zero digits, so a lone @ such as "@name" matches with an
					// empty group and is rejected here instead of being passed through.
					new_script = new_script + Regex.Replace(command_part, @"\@([0-9]*)", delegate(Match m)
					{
						if (string.IsNullOrEmpty(m.Groups[1].Value))
						{
							throw new FormatException("Failed to prepare command, variable was not in a correct format. To escape '@' use '@@' otherwise format variables @0, @1, ... ");
						}
						// Invariant parsing reads the digits the same way in every culture; a
						// digit run too large for int makes int.Parse throw OverflowException.
						int p = int.Parse(m.Groups[1].Value,
						                  NumberFormatInfo.InvariantInfo);
						maxVar = Math.Max(p, maxVar);
						
						// An ordinal may occur more than once, and each occurrence maps to the
						// same placeholder and so to the one parameter built for that index.
						return commandBuilder.GetParameterPlaceholder(p);
					}
					);
				}

				parameters = new List<DbParameter>();

				// if passed in some args, then we it comes with some variables
				if (args != null)
				{
					// This check runs only when args is non-null; a null args attaches no
					// parameters at all. Ordinals need not be contiguous: "@0 and @2" sets maxVar
					// to 2, so two args fail with "expecting 3 arguments but only received 2".
					// Args beyond maxVar are still added as parameters.
					if (args.Length < maxVar + 1)
					{
						string exp = string.Format(NumberFormatInfo.InvariantInfo, "Failed to prepare command, expecting {0} arguments but only received {1}",
							maxVar + 1, args.Length);

						throw new FormatException(exp);
					}

					for (int i = 0; i < args.Length; i++)
					{
						DbParameter parameter = command.CreateParameter();
						
						// ADO.NET uses DBNull.Value for SQL NULL, so a null argument is translated
						// here.
						parameter.Value = args[i] == null ? DBNull.Value : args[i];
						parameter.ParameterName = commandBuilder.GetParameterPlaceholder(i);
						
						parameters.Add(parameter);
					}
				}
			}

			// The command is changed only after all parsing has succeeded, so a FormatException
			// leaves its text and parameters untouched; Clear drops parameters left from earlier
			// use of the same command.
			command.Parameters.Clear();
			command.CommandText = new_script;
			foreach (var parameter in parameters)
			{
				command.Parameters.Add(parameter);
			}
		}
	}
}
