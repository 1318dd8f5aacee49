// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// A command: SQL text with '?' (bound in order) or '@name' parameters.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteCommand : IDbCommand
	{
		private SQLiteConnection connection;
		private SQLiteTransaction transaction;
		private SqliteCommand command;

		public SQLiteCommand()
		{
			command = new SqliteCommand();
		}

		internal SQLiteCommand(SQLiteConnection connection, SqliteCommand command)
		{
			this.connection = connection;
			this.command = command;
		}

		/// <summary>
		/// As in the connection's data source, the '\' of an ATTACH's file name become '/' on a
		/// system whose separator is '/'.
		/// </summary>
		public string CommandText
		{
			get { return command.CommandText; }
			set { command.CommandText = (System.IO.Path.DirectorySeparatorChar == '/' && value.TrimStart().StartsWith("ATTACH", StringComparison.OrdinalIgnoreCase)) ? value.Replace('\\', '/') : value; }
		}

		/// <summary>
		/// A parameter with no name binds to the next '?'; one named "@x" binds to @x.
		/// </summary>
		public IDataParameterCollection Parameters
		{
			get { return command.Parameters; }
		}

		public IDbDataParameter CreateParameter()
		{
			return command.CreateParameter();
		}

		/// <summary>
		/// A row that breaks a unique index fails in the old provider's words, "columns a, b are
		/// not unique", which the code looks for.
		/// </summary>
		public int ExecuteNonQuery()
		{
			try
			{
				return command.ExecuteNonQuery();
			}
			catch (SqliteException ex)
			{
				int at = ex.Message.IndexOf("UNIQUE constraint failed: ");
				if (at < 0)
					throw;
				string[] columns = ex.Message.Substring(at + 26).Trim().Split(',');
				for (int i = 0; i < columns.Length; i++)
					columns[i] = columns[i].Substring(columns[i].IndexOf('.') + 1);
				throw new SqliteException(((columns.Length > 1) ? "columns " : "column ") + String.Join(", ", columns) + ((columns.Length > 1) ? " are not unique" : " is not unique"), ex);
			}
		}

		/// <summary>
		/// A statement that fails gives a reader whose first Read throws, as the old provider's did.
		/// </summary>
		public SQLiteDataReader ExecuteReader()
		{
			try
			{
				return new SQLiteDataReader(command.ExecuteReader());
			}
			catch (SqliteException ex)
			{
				return new SQLiteDataReader(ex);
			}
		}

		object IDbCommand.ExecuteScalar()
		{
			return command.ExecuteScalar();
		}

		public void Dispose()
		{
			command.Dispose();
		}

		IDbConnection IDbCommand.Connection
		{
			get { return connection; }
			set
			{
				connection = (SQLiteConnection)value;
				command.Connection = (connection == null) ? null : connection.Inner;
			}
		}

		IDbTransaction IDbCommand.Transaction
		{
			get { return transaction; }
			set
			{
				transaction = (SQLiteTransaction)value;
				command.Transaction = (transaction == null) ? null : transaction.Inner;
			}
		}

		int IDbCommand.CommandTimeout
		{
			get { return command.CommandTimeout; }
			set { command.CommandTimeout = value; }
		}

		CommandType IDbCommand.CommandType
		{
			get { return command.CommandType; }
			set { command.CommandType = value; }
		}

		UpdateRowSource IDbCommand.UpdatedRowSource
		{
			get { return command.UpdatedRowSource; }
			set { command.UpdatedRowSource = value; }
		}

		void IDbCommand.Prepare()
		{
			command.Prepare();
		}

		void IDbCommand.Cancel()
		{
			command.Cancel();
		}

		IDataReader IDbCommand.ExecuteReader()
		{
			return ExecuteReader();
		}

		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior)
		{
			return new SQLiteDataReader(command.ExecuteReader(behavior));
		}
	}
}
