// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// The reader gives each value as the type asked for, whatever the column holds, the way
// SQLite itself converts: GetString of an integer or real column gives its text, GetInt32 of
// a text column gives the number it starts with ("12" gives 12, "abc" gives 0), GetBoolean
// of "true"/"false" or of a number. A NULL reads as "" or 0 or false.
using System;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteDataReader : IDataReader
	{
		private SqliteDataReader reader;
		private SqliteException error;

		internal SQLiteDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		internal SQLiteDataReader(SqliteException error)
		{
			this.error = error;
		}

		public int FieldCount
		{
			get { return reader.FieldCount; }
		}

		public bool Read()
		{
			if (error != null)
			{
				throw error;
			}
			return reader.Read();
		}

		public void Close()
		{
			if (reader != null)
			{
				reader.Close();
			}
		}

		public void Dispose()
		{
			reader.Dispose();
		}

		/// <summary>
		/// A column past the last one counts as NULL, as it does in SQLite's own interface.
		/// </summary>
		public bool IsDBNull(int i)
		{
			if (i < 0 || i >= reader.FieldCount)
			{
				return true;
			}
			return reader.IsDBNull(i);
		}

		/// <summary>
		/// NULL gives "", a number its text.
		/// </summary>
		public string GetString(int i)
		{
			object value = GetRaw(i);
			if (value is DBNull)
			{
				return "";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// NULL gives 0, a real its whole part, text the whole number it starts with.
		/// </summary>
		public long GetInt64(int i)
		{
			object value = GetRaw(i);
			if (value is DBNull)
			{
				return 0;
			}
			if (value is string)
			{
				return IntegerPrefix((string)value);
			}
			return (long)Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		public int GetInt32(int i)
		{
			return unchecked((int)GetInt64(i));
		}

		public short GetInt16(int i)
		{
			return unchecked((short)GetInt64(i));
		}

		/// <summary>
		/// NULL gives 0, text its number or else the whole number it starts with.
		/// </summary>
		public double GetDouble(int i)
		{
			object value = GetRaw(i);
			if (value is DBNull)
			{
				return 0;
			}
			double number;
			if (value is string && !Double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return IntegerPrefix((string)value);
			}
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "true" and "false" in any case, otherwise a number that is not 0. NULL is false.
		/// </summary>
		public bool GetBoolean(int i)
		{
			object value = GetRaw(i);
			if (value is string)
			{
				string text = ((string)value).Trim();
				if (String.Compare(text, "true", StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
				if (String.Compare(text, "false", StringComparison.OrdinalIgnoreCase) == 0)
				{
					return false;
				}
			}
			return GetDouble(i) != 0;
		}

		/// <summary>
		/// The value as Mono.Data.Sqlite reads it. It reads a REAL column as float, so that one
		/// is read again at full precision.
		/// </summary>
		private object GetRaw(int i)
		{
			object value = reader.GetValue(i);
			if (value is float)
			{
				return reader.GetDouble(i);
			}
			return value;
		}

		/// <summary>
		/// The whole number (sign and digits) that text starts with after any spaces, 0 when
		/// there is none.
		/// </summary>
		private static long IntegerPrefix(string text)
		{
			text = text.Trim();
			int end = (text.StartsWith("-") || text.StartsWith("+")) ? 1 : 0;
			while (end < text.Length && Char.IsDigit(text[end]))
			{
				end++;
			}
			long number;
			return Int64.TryParse(text.Substring(0, end), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number) ? number : 0;
		}

		int IDataReader.Depth
		{
			get { return reader.Depth; }
		}

		bool IDataReader.IsClosed
		{
			get { return reader.IsClosed; }
		}

		int IDataReader.RecordsAffected
		{
			get { return reader.RecordsAffected; }
		}

		DataTable IDataReader.GetSchemaTable()
		{
			return reader.GetSchemaTable();
		}

		bool IDataReader.NextResult()
		{
			return reader.NextResult();
		}

		object IDataRecord.this[int i]
		{
			get { return GetRaw(i); }
		}

		object IDataRecord.this[string name]
		{
			get { return GetRaw(reader.GetOrdinal(name)); }
		}

		object IDataRecord.GetValue(int i)
		{
			return GetRaw(i);
		}

		int IDataRecord.GetValues(object[] values)
		{
			int count = Math.Min(values.Length, reader.FieldCount);
			for (int i = 0; i < count; i++)
			{
				values[i] = GetRaw(i);
			}
			return count;
		}

		string IDataRecord.GetName(int i)
		{
			return reader.GetName(i);
		}

		int IDataRecord.GetOrdinal(string name)
		{
			return reader.GetOrdinal(name);
		}

		string IDataRecord.GetDataTypeName(int i)
		{
			return reader.GetDataTypeName(i);
		}

		Type IDataRecord.GetFieldType(int i)
		{
			return reader.GetFieldType(i);
		}

		float IDataRecord.GetFloat(int i)
		{
			return (float)GetDouble(i);
		}

		decimal IDataRecord.GetDecimal(int i)
		{
			return (decimal)GetDouble(i);
		}

		byte IDataRecord.GetByte(int i)
		{
			return unchecked((byte)GetInt64(i));
		}

		char IDataRecord.GetChar(int i)
		{
			string text = GetString(i);
			return (text.Length > 0) ? text[0] : '\0';
		}

		DateTime IDataRecord.GetDateTime(int i)
		{
			return reader.GetDateTime(i);
		}

		Guid IDataRecord.GetGuid(int i)
		{
			return reader.GetGuid(i);
		}

		long IDataRecord.GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			return reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
		}

		long IDataRecord.GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			return reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
		}

		IDataReader IDataRecord.GetData(int i)
		{
			return ((IDataRecord)reader).GetData(i);
		}
	}
}
