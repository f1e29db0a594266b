// Part of the SQL Server stand-in (see Program.cs): TDS types, read from RPC parameters and
// written in result sets.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public static class TypedValue
    {
        /// <summary>Reads a TYPE_INFO and its value; DBNull for NULL.</summary>
        public static object Read(byte[] m, ref int p)
        {
            byte type = m[p++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMN
                    {
                        p++;
                        int length = m[p++];
                        int at = p;
                        p += length;
                        if (length == 0) return DBNull.Value;
                        if (type == 0x68) return m[at] != 0;
                        if (type == 0x6F) // days since 1900-01-01, then 1/300 s since midnight
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0));
                        switch (length)
                        {
                            case 1: return (int)m[at];
                            case 2: return (int)BitConverter.ToInt16(m, at);
                            case 4: return BitConverter.ToInt32(m, at);
                            default: return BitConverter.ToInt64(m, at);
                        }
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN, as SqlClient sends a decimal
                    {
                        p += 2;
                        byte scale = m[p++];
                        int length = m[p++];
                        int at = p;
                        p += length;
                        if (length == 0) return DBNull.Value;
                        byte[] magnitude = new byte[16];
                        Buffer.BlockCopy(m, at + 1, magnitude, 0, length - 1);
                        return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), m[at] == 0, scale);
                    }
                case 0xE7: // NVARCHAR
                    {
                        ushort max = BitConverter.ToUInt16(m, p);
                        p += 2 + 5; // collation
                        byte[] bytes = max == 0xFFFF ? ReadPlp(m, ref p) : ReadShortLength(m, ref p);
                        return bytes == null ? (object)DBNull.Value : Encoding.Unicode.GetString(bytes);
                    }
                default:
                    // Parameters of any other TDS type, such as varbinary or datetime2, fail here,
                    // while SQL Server accepts them.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            }
        }

        private static byte[] ReadShortLength(byte[] m, ref int p)
        {
            ushort length = BitConverter.ToUInt16(m, p);
            p += 2;
            if (length == 0xFFFF) return null;
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(m, p, bytes, 0, length);
            p += length;
            return bytes;
        }

        private static byte[] ReadPlp(byte[] m, ref int p)
        {
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream bytes = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(m, p);
                p += 4;
                if (chunk == 0) return bytes.ToArray();
                bytes.Write(m, p, chunk);
                p += chunk;
            }
        }
    }

    /// <summary>The type of a result column: int, bigint, bit, decimal(38,s), float or nvarchar(max).</summary>
    public class ColumnType
    {
        public enum Kind { Int, BigInt, Bit, Decimal, Float, NVarChar }

        public Kind Of;
        public byte Scale;

        public void WriteInfo(TokenWriter w)
        {
            switch (Of)
            {
                case Kind.Int: w.Byte(0x26); w.Byte(4); break;
                case Kind.BigInt: w.Byte(0x26); w.Byte(8); break;
                case Kind.Bit: w.Byte(0x68); w.Byte(1); break;
                case Kind.Float: w.Byte(0x6D); w.Byte(8); break;
                // Decimal columns are always declared with precision 38, unlike SQL Server, which
                // reports the column's own precision.
                case Kind.Decimal: w.Byte(0x6A); w.Byte(17); w.Byte(38); w.Byte(Scale); break;
                default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
        }

        public void WriteValue(TokenWriter w, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (Of)
            {
                case Kind.Int:
                    if (isNull) w.Byte(0); else { w.Byte(4); w.Int(Convert.ToInt32(v, CultureInfo.InvariantCulture)); }
                    break;
                case Kind.BigInt:
                    if (isNull) w.Byte(0); else { w.Byte(8); w.Long(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                    break;
                case Kind.Bit:
                    if (isNull) w.Byte(0); else { w.Byte(1); w.Byte((byte)(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); }
                    break;
                case Kind.Float:
                    if (isNull) w.Byte(0); else { w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); }
                    break;
                case Kind.Decimal:
                    if (isNull) { w.Byte(0); break; }
                    decimal d = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), Scale);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, Scale)));
                    w.Byte(17); w.Byte((byte)(d < 0 ? 0 : 1));
                    w.Int(bits[0]); w.Int(bits[1]); w.Int(bits[2]); w.Int(0);
                    break;
                default:
                    if (isNull) { w.Long(-1); break; }
                    // Date values go out as nvarchar text in the form yyyy-MM-dd HH:mm:ss.fff,
                    // since no column kind is a date type. SQL Server would return a datetime
                    // column, which SqlClient reads as DateTime, so readers here get a string
                    // instead.
                    string s = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        : v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    byte[] bytes = Encoding.Unicode.GetBytes(s);
                    w.Long(bytes.Length);
                    if (bytes.Length > 0) { w.Int(bytes.Length); w.Bytes(bytes); }
                    w.Int(0);
                    break;
            }
        }
    }
}
