// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// The connection: takes the old provider's connection string, opens the file through
// Mono.Data.Sqlite, and hands out commands and transactions.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteConnection : IDbConnection
	{
		private SqliteConnection connection;
		private string connectionString = "";
		private bool createNew = false;

		static SQLiteConnection()
		{
			// REPLAYLIKE is used in the code's SQL, so every connection gets it.
			SqliteFunction.RegisterFunction(typeof(ReplayLike));
		}

		public SQLiteConnection()
		{
			connection = new SqliteConnection();
		}

		/// <summary>
		/// connectionString as the code writes it, for example
		/// "Data Source=path;Version=3;New=True;Compress=True".
		/// </summary>
		public SQLiteConnection(string connectionString)
		{
			connection = new SqliteConnection();
			ConnectionString = connectionString;
		}

		internal SqliteConnection Inner
		{
			get { return connection; }
		}

		public string ConnectionString
		{
			get { return connectionString; }
			set
			{
				connectionString = (value == null) ? "" : value;
				connection.ConnectionString = Translate(connectionString, out createNew);
			}
		}

		public ConnectionState State
		{
			get { return connection.State; }
		}

		public void Open()
		{
			string path = connection.DataSource;
			if (createNew && File.Exists(path))
			{
				File.Delete(path);
			}
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}

		/// <summary>
		/// The code passes the database's path; closing is all there is to do.
		/// </summary>
		public void Close(string database)
		{
			connection.Close();
		}

		public void Dispose()
		{
			connection.Dispose();
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand(this, connection.CreateCommand());
		}

		/// <summary>
		/// Takes the write lock at once, so two writers wait for each other instead of failing.
		/// </summary>
		public SQLiteTransaction BeginTransaction()
		{
			return new SQLiteTransaction(this, connection.BeginTransaction(false));
		}

		/// <summary>
		/// A transaction for a run of reads: it locks nothing until a statement needs it.
		/// </summary>
		public SQLiteTransaction BeginReaderTransaction()
		{
			return new SQLiteTransaction(this, connection.BeginTransaction(true));
		}

		/// <summary>
		/// Keeps Data Source and Version. New=True starts the file afresh and New=False opens
		/// it, made if missing; Compress and UTF8Encoding have no counterpart and are dropped. On a system whose separator is '/', the '\' in the
		/// path become '/'.
		/// </summary>
		private static string Translate(string oldString, out bool createNew)
		{
			createNew = false;
			DbConnectionStringBuilder oldBuilder = new DbConnectionStringBuilder();
			oldBuilder.ConnectionString = oldString;
			DbConnectionStringBuilder newBuilder = new DbConnectionStringBuilder();
			foreach (string key in oldBuilder.Keys)
			{
				string value = Convert.ToString(oldBuilder[key]);
				switch (key.ToLowerInvariant())
				{
					case "data source":
						if (Path.DirectorySeparatorChar == '/')
						{
							value = value.Replace('\\', '/');
						}
						newBuilder["Data Source"] = value;
						break;
					case "new":
						createNew = String.Compare(value.Trim(), "true", StringComparison.OrdinalIgnoreCase) == 0;
						break;
					case "utf16encoding":
						newBuilder["UseUTF16Encoding"] = value;
						break;
					case "compress":
					case "utf8encoding":
						break;
					default:
						newBuilder[key] = value;
						break;
				}
			}
			return newBuilder.ConnectionString;
		}

		int IDbConnection.ConnectionTimeout
		{
			get { return connection.ConnectionTimeout; }
		}

		string IDbConnection.Database
		{
			get { return connection.Database; }
		}

		void IDbConnection.ChangeDatabase(string databaseName)
		{
			connection.ChangeDatabase(databaseName);
		}

		IDbTransaction IDbConnection.BeginTransaction()
		{
			return BeginTransaction();
		}

		IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il)
		{
			return new SQLiteTransaction(this, connection.BeginTransaction(il));
		}

		IDbCommand IDbConnection.CreateCommand()
		{
			return CreateCommand();
		}
	}
}
