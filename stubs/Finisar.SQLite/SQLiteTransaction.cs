// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// A transaction on one SQLiteConnection.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteTransaction : IDbTransaction
	{
		private SQLiteConnection connection;
		private SqliteTransaction transaction;

		internal SQLiteTransaction(SQLiteConnection connection, SqliteTransaction transaction)
		{
			this.connection = connection;
			this.transaction = transaction;
		}

		internal SqliteTransaction Inner
		{
			get { return transaction; }
		}

		public void Commit()
		{
			transaction.Commit();
		}

		public void Rollback()
		{
			transaction.Rollback();
		}

		/// <summary>
		/// Rolls back what was not committed.
		/// </summary>
		public void Dispose()
		{
			transaction.Dispose();
		}

		IDbConnection IDbTransaction.Connection
		{
			get { return connection; }
		}

		IsolationLevel IDbTransaction.IsolationLevel
		{
			get { return transaction.IsolationLevel; }
		}
	}
}
