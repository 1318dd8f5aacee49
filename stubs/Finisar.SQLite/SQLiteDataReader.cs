// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// The reader gives each value as the type asked for, whatever the column holds, the way
// SQLite itself converts: GetString of an integer or real column gives its text, GetInt32 of
// a text column gives the number it starts with ("12" gives 12, "abc" gives 0), GetBoolean
// of "true"/"false" or of a number. A NULL reads as "" or 0 or false.
using System;
using System.Data;
using System.Globalization;
using System.Text;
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
		/// NULL gives "". An integer gives its digits, a real SQLite's text for it ("2.0",
		/// "1.5").
		/// </summary>
		public string GetString(int i)
		{
			object value = GetRaw(i);
			if (value is DBNull)
			{
				return "";
			}
			if (value is string)
			{
				return (string)value;
			}
			if (value is double)
			{
				return RealText((double)value);
			}
			if (value is bool)
			{
				return ((bool)value) ? "1" : "0";
			}
			if (value is byte[])
			{
				return Encoding.UTF8.GetString((byte[])value);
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
			if (value is long)
			{
				return (long)value;
			}
			if (value is double)
			{
				return RealToInteger((double)value);
			}
			if (value is string)
			{
				return IntegerPrefix((string)value);
			}
			if (value is bool)
			{
				return ((bool)value) ? 1 : 0;
			}
			if (value is byte[])
			{
				return IntegerPrefix(Encoding.UTF8.GetString((byte[])value));
			}
			return Convert.ToInt64(value, CultureInfo.InvariantCulture);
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
		/// NULL gives 0, text the number it starts with ("1.5e3x" gives 1500).
		/// </summary>
		public double GetDouble(int i)
		{
			object value = GetRaw(i);
			if (value is DBNull)
			{
				return 0;
			}
			if (value is double)
			{
				return (double)value;
			}
			if (value is long)
			{
				return (long)value;
			}
			if (value is string)
			{
				return RealPrefix((string)value);
			}
			if (value is bool)
			{
				return ((bool)value) ? 1 : 0;
			}
			if (value is byte[])
			{
				return RealPrefix(Encoding.UTF8.GetString((byte[])value));
			}
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "true" and "false" in any case, otherwise a number that is not 0. NULL is false.
		/// </summary>
		public bool GetBoolean(int i)
		{
			object value = GetRaw(i);
			if (value is bool)
			{
				return (bool)value;
			}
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
				return RealPrefix(text) != 0;
			}
			return GetDouble(i) != 0;
		}

		/// <summary>
		/// The value as Mono.Data.Sqlite reads it: DBNull, long, double, string or byte[]. It
		/// reads a REAL column as float, so that one is read again at full precision.
		/// </summary>
		private object GetRaw(int i)
		{
			object value = reader.GetValue(i);
			if (value is float)
			{
				return reader.GetDouble(i);
			}
			if (value is decimal)
			{
				return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			}
			return value;
		}

		/// <summary>
		/// SQLite's text for a real: up to 15 significant digits, and always a point or an
		/// exponent, so 2 is "2.0" and 1E+20 is "1.0e+20".
		/// </summary>
		private static string RealText(double value)
		{
			if (Double.IsPositiveInfinity(value))
			{
				return "Inf";
			}
			if (Double.IsNegativeInfinity(value))
			{
				return "-Inf";
			}
			string text = value.ToString("G15", CultureInfo.InvariantCulture);
			int e = text.IndexOf('E');
			string mantissa = (e < 0) ? text : text.Substring(0, e);
			string exponent = (e < 0) ? "" : "e" + text.Substring(e + 1);
			if (mantissa.IndexOf('.') < 0)
			{
				mantissa += ".0";
			}
			return mantissa + exponent;
		}

		private static long RealToInteger(double value)
		{
			if (Double.IsNaN(value))
			{
				return 0;
			}
			if (value >= 9223372036854775807.0)
			{
				return Int64.MaxValue;
			}
			if (value <= -9223372036854775808.0)
			{
				return Int64.MinValue;
			}
			return (long)value;
		}

		private static int SkipSpace(string text)
		{
			int pos = 0;
			while (pos < text.Length && Char.IsWhiteSpace(text[pos]))
			{
				pos++;
			}
			return pos;
		}

		/// <summary>
		/// The whole number that text starts with after any spaces, 0 when there is none. Too
		/// many digits give the largest or smallest long.
		/// </summary>
		private static long IntegerPrefix(string text)
		{
			int pos = SkipSpace(text);
			bool negative = false;
			if (pos < text.Length && (text[pos] == '-' || text[pos] == '+'))
			{
				negative = (text[pos] == '-');
				pos++;
			}
			long result = 0;
			while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
			{
				int digit = text[pos] - '0';
				if (result > (Int64.MaxValue - digit) / 10)
				{
					return negative ? Int64.MinValue : Int64.MaxValue;
				}
				result = result * 10 + digit;
				pos++;
			}
			return negative ? -result : result;
		}

		/// <summary>
		/// The number (sign, digits, point, exponent) that text starts with after any spaces,
		/// 0 when there is none.
		/// </summary>
		private static double RealPrefix(string text)
		{
			int start = SkipSpace(text);
			int pos = start;
			if (pos < text.Length && (text[pos] == '-' || text[pos] == '+'))
			{
				pos++;
			}
			int digits = 0;
			while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
			{
				pos++;
				digits++;
			}
			if (pos < text.Length && text[pos] == '.')
			{
				pos++;
				while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
				{
					pos++;
					digits++;
				}
			}
			if (digits == 0)
			{
				return 0;
			}
			int end = pos;
			if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
			{
				pos++;
				if (pos < text.Length && (text[pos] == '-' || text[pos] == '+'))
				{
					pos++;
				}
				if (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
				{
					while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
					{
						pos++;
					}
					end = pos;
				}
			}
			return Double.Parse(text.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture);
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
