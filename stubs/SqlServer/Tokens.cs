// Stand-in for SQL Server: TDS token writing, TYPE_INFO reading and result sets. See TdsServer.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Builds the tokens of one response.
    /// </summary>
    class TokenWriter : BinaryWriter
    {
        public TokenWriter() : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }

        public void BVarChar(string text)
        {
            Write((byte)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }

        public void UsVarChar(string text)
        {
            Write((ushort)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(3 + newValue.Length + oldValue.Length));
            Write(type);
            Write((byte)newValue.Length);
            Write(newValue);
            Write((byte)oldValue.Length);
            Write(oldValue);
        }

        public void Done(byte token, ushort status, byte command, long rowCount)
        {
            Write(token);
            Write(status);
            Write((ushort)command);
            Write(rowCount);
        }

        public void Error(int number, string message, string serverName)
        {
            serverName = serverName ?? "";
            Write((byte)0xAA);
            Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4));
            Write(number);
            Write((byte)1);
            // Error 515 is sent at severity 14 here, together with 2627; SQL Server reports 515 at
            // severity 16.
            Write((byte)(number == 2627 || number == 515 ? 14 : 16));
            UsVarChar(message);
            BVarChar(serverName);
            BVarChar("");
            // The state is always 1, the procedure name empty and the line number 1, whereas SQL
            // Server reports the line of the failing statement within the batch.
            Write(1);
        }
    }

    /// <summary>
    /// A column's TDS type: read from a request (RPC parameters, bulk load) or chosen for a result.
    /// </summary>
    class TypeInfo
    {
        public byte Type;
        public int Length;
        public byte Scale;
        public string Name;
        // Flagged in COLMETADATA as SQL Server flags an IDENTITY column; SqlBulkCopy leaves such a
        // column out unless told to keep identity values.
        public bool Identity;

        public bool IsPlp
        {
            get { return Length == 0xFFFF; }
        }

        static bool IsUnicode(byte type)
        {
            return type == 0xE7 || type == 0xEF || type == 0x63;
        }

        public static TypeInfo Read(BinaryReader reader)
        {
            var info = new TypeInfo { Type = reader.ReadByte() };
            switch (info.Type)
            {
                case 0x30: info.Length = 1; break;
                case 0x34: info.Length = 2; break;
                case 0x38: info.Length = 4; break;
                case 0x7F: info.Length = 8; break;
                case 0x3E: info.Length = 8; break;
                case 0x3B: info.Length = 4; break;
                case 0x32: info.Length = 1; break;
                case 0x3D: info.Length = 8; break;
                case 0x26: case 0x6D: case 0x68: case 0x6F: case 0x24:
                    info.Length = reader.ReadByte();
                    break;
                case 0x6A: case 0x6C:
                    info.Length = reader.ReadByte();
                    reader.ReadByte();
                    info.Scale = reader.ReadByte();
                    break;
                case 0x28:
                    break;
                case 0x2A: case 0x29: case 0x2B:
                    info.Scale = reader.ReadByte();
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    info.Length = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    break;
                case 0xA5: case 0xAD:
                    info.Length = reader.ReadUInt16();
                    break;
                default:
                    throw new InvalidDataException("TDS type 0x" + info.Type.ToString("X2") + " is not served");
            }
            return info;
        }

        /// <summary>
        /// Reads one value of this type; DBNull for NULL.
        /// </summary>
        public object ReadValue(BinaryReader reader)
        {
            switch (Type)
            {
                case 0x30: return (long)reader.ReadByte();
                case 0x34: return (long)reader.ReadInt16();
                case 0x38: return (long)reader.ReadInt32();
                case 0x7F: return reader.ReadInt64();
                case 0x3E: return reader.ReadDouble();
                case 0x3B: return (double)reader.ReadSingle();
                case 0x32: return reader.ReadByte() != 0;
                case 0x3D: return ReadDateTime(reader, 8);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    byte[] bytes = IsPlp ? ReadPlp(reader) : ReadShortBytes(reader);
                    if (bytes == null)
                    {
                        return DBNull.Value;
                    }
                    if (Type == 0xA5 || Type == 0xAD)
                    {
                        return bytes;
                    }
                    return IsUnicode(Type) ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
            }
            int length = reader.ReadByte();
            if (length == 0)
            {
                return DBNull.Value;
            }
            switch (Type)
            {
                case 0x26:
                    return length == 1 ? reader.ReadByte() : length == 2 ? reader.ReadInt16() : length == 4 ? reader.ReadInt32() : reader.ReadInt64();
                case 0x6D:
                    return length == 4 ? reader.ReadSingle() : reader.ReadDouble();
                case 0x68:
                    return reader.ReadByte() != 0;
                case 0x6F:
                    return ReadDateTime(reader, length);
                case 0x24:
                    return new Guid(reader.ReadBytes(16));
                case 0x6A: case 0x6C:
                    bool positive = reader.ReadByte() == 1;
                    var magnitude = new byte[16];
                    reader.Read(magnitude, 0, length - 1);
                    var value = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, Scale);
                    return value;
                case 0x28:
                    return ReadDate(reader);
                case 0x2A:
                    var time = ReadTime(reader, length - 3);
                    return ReadDate(reader).Add(time);
                default:
                    throw new InvalidDataException("TDS type 0x" + Type.ToString("X2") + " is not served");
            }
        }

        static byte[] ReadShortBytes(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader reader)
        {
            ulong total = reader.ReadUInt64();
            if (total == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            uint chunk;
            while ((chunk = reader.ReadUInt32()) != 0)
            {
                data.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return data.ToArray();
        }

        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

        static DateTime ReadDateTime(BinaryReader reader, int length)
        {
            if (length == 4)
            {
                return Epoch1900.AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16());
            }
            int days = reader.ReadInt32();
            uint ticks = reader.ReadUInt32();
            return Epoch1900.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }

        static DateTime ReadDate(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(3);
            return DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
        }

        TimeSpan ReadTime(BinaryReader reader, int length)
        {
            var b = new byte[8];
            reader.Read(b, 0, length);
            long units = BitConverter.ToInt64(b, 0);
            for (int i = Scale; i < 7; i++)
            {
                units *= 10;
            }
            return new TimeSpan(units);
        }

        #region Results

        /// <summary>
        /// The TDS type a result column is sent as, from its declared SQL type, or from its
        /// values when SQLite knows no declared type (expressions).
        /// </summary>
        public static TypeInfo ForColumn(string declared, List<object[]> rows, int column)
        {
            string type = (declared ?? "").ToLowerInvariant();
            if (type.Length == 0)
            {
                object sample = null;
                bool wide = false;
                foreach (object[] row in rows)
                {
                    if (!(row[column] is DBNull))
                    {
                        sample = sample ?? row[column];
                        if (row[column] is long && ((long)row[column] > int.MaxValue || (long)row[column] < int.MinValue))
                        {
                            wide = true;
                        }
                    }
                }
                type = sample is double ? "float" : sample is string ? "nvarchar(-1)" : sample is byte[] ? "varbinary(-1)"
                    : sample is DateTime ? "datetime" : sample is bool ? "bit" : wide ? "bigint" : "int";
            }
            if (type.Contains("bigint")) return new TypeInfo { Type = 0x26, Length = 8 };
            if (type.Contains("smallint")) return new TypeInfo { Type = 0x26, Length = 2 };
            if (type.Contains("tinyint")) return new TypeInfo { Type = 0x26, Length = 1 };
            if (type.Contains("int")) return new TypeInfo { Type = 0x26, Length = 4 };
            if (type.StartsWith("bit")) return new TypeInfo { Type = 0x68, Length = 1 };
            if (type.StartsWith("real")) return new TypeInfo { Type = 0x6D, Length = 4 };
            // Decimal, numeric and money columns are sent as 8-byte float here, so a client reads
            // a double, where SQL Server sends exact decimal or money values.
            if (type.StartsWith("float") || type.StartsWith("double") || type.StartsWith("decimal") || type.StartsWith("numeric") || type.Contains("money"))
            {
                return new TypeInfo { Type = 0x6D, Length = 8 };
            }
            // Every column whose type names a date or time is sent as datetime, with its
            // 1/300-second ticks, where SQL Server sends date, time, datetime2 and datetimeoffset
            // as their own types with their own precision.
            if (type.Contains("date") || type.Contains("time")) return new TypeInfo { Type = 0x6F, Length = 8 };
            bool max = type.Contains("(-1)") || type.Contains("text") || DeclaredLength(type) > 4000;
            if (type.Contains("binary") || type.Contains("blob") || type.Contains("image"))
            {
                return new TypeInfo { Type = 0xA5, Length = max ? 0xFFFF : 8000 };
            }
            // Every text column, varchar and char included, is sent as nvarchar here, where SQL
            // Server sends varchar and char as non-Unicode types.
            return new TypeInfo { Type = 0xE7, Length = max ? 0xFFFF : 8000 };
        }

        static int DeclaredLength(string type)
        {
            int open = type.IndexOf('(');
            int close = type.IndexOf(')');
            int length;
            return open > 0 && close > open && int.TryParse(type.Substring(open + 1, close - open - 1), out length) ? length : 0;
        }

        public void WriteInfo(TokenWriter writer)
        {
            writer.Write(Type);
            switch (Type)
            {
                case 0xE7:
                    writer.Write((ushort)Length);
                    writer.Write(TdsSession.Collation);
                    break;
                case 0xA5:
                    writer.Write((ushort)Length);
                    break;
                default:
                    writer.Write((byte)Length);
                    break;
            }
        }

        public void WriteValue(TokenWriter writer, object value)
        {
            bool isNull = value is DBNull;
            switch (Type)
            {
                case 0xE7:
                case 0xA5:
                    byte[] bytes = isNull ? null : Type == 0xA5 ? (value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)))
                        : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    if (IsPlp)
                    {
                        writer.Write(isNull ? ulong.MaxValue : (ulong)bytes.Length);
                        if (!isNull)
                        {
                            if (bytes.Length > 0)
                            {
                                writer.Write(bytes.Length);
                                writer.Write(bytes);
                            }
                            writer.Write(0);
                        }
                    }
                    else
                    {
                        writer.Write(isNull ? (ushort)0xFFFF : (ushort)bytes.Length);
                        if (!isNull)
                        {
                            writer.Write(bytes);
                        }
                    }
                    return;
            }
            if (isNull)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)Length);
            switch (Type)
            {
                case 0x26:
                    long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    if (Length == 1) writer.Write((byte)number);
                    else if (Length == 2) writer.Write((short)number);
                    else if (Length == 4) writer.Write((int)number);
                    else writer.Write(number);
                    break;
                case 0x68:
                    writer.Write((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0));
                    break;
                case 0x6D:
                    if (Length == 4) writer.Write(Convert.ToSingle(value, CultureInfo.InvariantCulture));
                    else writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case 0x6F:
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    TimeSpan since = date - Epoch1900;
                    writer.Write((int)Math.Floor(since.TotalDays));
                    writer.Write((uint)Math.Round((since - TimeSpan.FromDays(Math.Floor(since.TotalDays))).TotalMilliseconds * 0.3));
                    break;
            }
        }

        #endregion
    }

    static class ResultSet
    {
        /// <summary>
        /// Sends the reader's rows as COLMETADATA and ROW tokens (only the metadata under
        /// FMTONLY). Returns the row count.
        /// </summary>
        public static int Write(SqliteDataReader reader, TokenWriter writer, bool metadataOnly)
        {
            var rows = new List<object[]>();
            while (!metadataOnly && reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = RawValue(reader, i);
                }
                rows.Add(row);
            }
            var names = new string[reader.FieldCount];
            var types = new TypeInfo[reader.FieldCount];
            System.Data.DataTable schema = reader.GetSchemaTable();
            for (int i = 0; i < types.Length; i++)
            {
                names[i] = reader.GetName(i);
                types[i] = TypeInfo.ForColumn(reader.GetDataTypeName(i), rows, i);
                types[i].Identity = true.Equals(schema.Rows[i]["IsAutoIncrement"]);
            }
            Write(writer, names, types, rows);
            return rows.Count;
        }

        public static void Write(TokenWriter writer, string[] names, TypeInfo[] types, List<object[]> rows)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                writer.Write(0);
                writer.Write((ushort)(types[i].Identity ? 0x19 : 0x09));
                types[i].WriteInfo(writer);
                writer.BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    types[i].WriteValue(writer, row[i]);
                }
            }
        }

        static object RawValue(SqliteDataReader reader, int i)
        {
            try
            {
                return reader.GetValue(i);
            }
            catch (FormatException)
            {
                return reader.GetString(i);
            }
        }
    }
}
