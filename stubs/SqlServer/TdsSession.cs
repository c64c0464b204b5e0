/*
 * Serves one TDS client connection over TCP from a SQLite store. Messages are rebuilt from packets
 * and dispatched by type. Each reply is built as a token stream by TokenWriter, which uses SqlType
 * to pick the wire type of each result column. RPC parameters are decoded by PayloadReader.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// One client connection: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC (sp_executesql
/// and procedures by name), transaction manager requests, connection reset and attention.
/// </summary>
public class TdsSession
{
    /// <summary>
    /// Packet size is fixed at 4096. This stub splits every reply at this size and reports it as
    /// both the new and old value at login, ignoring the size the client asks for. SQL Server uses
    /// the packet size the client requests.
    /// </summary>
    private const int PacketSize = 4096;
    /// <summary>The server's default collation (Latin1_General_CI_AS), sent at login and with every text column.</summary>
    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly Store store;
    private SqliteConnection connection;
    private SqliteTransaction transaction;
    private long transactionId;

    public TdsSession(TcpClient client, Store store)
    {
        this.client = client;
        this.store = store;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            connection = store.Open();
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null)
                    break;
                var response = new TokenWriter();
                // On a reset-connection flag, this stub only rolls back an open transaction. SQL
                // Server also resets the rest of the session state, such as temporary tables and
                // SET options.
                if ((status & 0x18) != 0)
                {
                    EndTransaction(false);
                    response.EnvChange(18, new byte[] { 0 }, new byte[] { 0 });
                }
                switch (type)
                {
                    case 0x12: Send(0x04, PreLoginResponse()); continue;
                    case 0x10: Login(payload, response); break;
                    case 0x01: Batch(payload, response); break;
                    case 0x03: Rpc(payload, response); break;
                    case 0x0E: TransactionRequest(payload, response); break;
                    case 0x06: response.Done(0xFD, 0x0020, 0, 0); break;
                    default: response.Error("Unsupported TDS message type " + type); response.Done(0xFD, 0x0002, 0, 0); break;
                }
                Send(0x04, response.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            EndTransaction(false);
            connection?.Dispose();
            client.Dispose();
        }
    }

    private (byte, byte, byte[]) ReadMessage()
    {
        var message = new MemoryStream();
        byte type = 0, status = 0, firstStatus = 0;
        bool first = true;
        do
        {
            byte[] header = ReadExactly(8);
            if (header == null)
                return (0, 0, null);
            type = header[0];
            status = header[1];
            if (first)
                firstStatus = status;
            first = false;
            int length = header[2] << 8 | header[3];
            byte[] body = ReadExactly(length - 8);
            if (body == null)
                return (0, 0, null);
            message.Write(body);
        } while ((status & 0x01) == 0);
        return (type, firstStatus, message.ToArray());
    }

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                return null;
            read += n;
        }
        return buffer;
    }

    private void Send(byte type, byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int chunk = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            byte[] packet = new byte[chunk + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)((chunk + 8) & 0xFF);
            packet[6] = packetId++;
            Buffer.BlockCopy(data, offset, packet, 8, chunk);
            stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    /// <summary>
    /// This stub always answers that encryption is not supported, so the client has to continue
    /// without TLS. SQL Server can negotiate encryption at this step.
    /// </summary>
    private static byte[] PreLoginResponse()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            ms.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(options[i].Length >> 8), (byte)options[i].Length });
            offset += options[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var o in options)
            ms.Write(o);
        return ms.ToArray();
    }

    /// <summary>
    /// This stub accepts any login: the user name and password are never read or checked, unlike
    /// SQL Server, which refuses bad credentials. The requested database is only echoed back in an
    /// environment change.
    /// </summary>
    private static void Login(byte[] payload, TokenWriter response)
    {
        int ibDatabase = BitConverter.ToUInt16(payload, 68), cchDatabase = BitConverter.ToUInt16(payload, 70);
        string database = cchDatabase > 0 ? Encoding.Unicode.GetString(payload, ibDatabase, cchDatabase * 2) : "master";
        response.EnvChange(1, TokenWriter.BVarchar(database), TokenWriter.BVarchar("master"));
        response.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        response.EnvChange(4, TokenWriter.BVarchar(PacketSize.ToString()), TokenWriter.BVarchar(PacketSize.ToString()));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(TokenWriter.BVarchar("Microsoft SQL Server"));
        ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        response.Token(0xAD, ack.ToArray());
        response.Done(0xFD, 0, 0, 0);
    }

    private static int SkipAllHeaders(byte[] payload)
    {
        return payload.Length >= 4 ? (int)BitConverter.ToUInt32(payload, 0) : 0;
    }

    private void Batch(byte[] payload, TokenWriter response)
    {
        int start = SkipAllHeaders(payload);
        string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
        Respond(response, () => store.Execute(connection, sql, new Dictionary<string, object>()), false);
    }

    private void Rpc(byte[] payload, TokenWriter response)
    {
        var r = new PayloadReader(payload, SkipAllHeaders(payload));
        int nameLength = r.UInt16();
        string procedure = nameLength == 0xFFFF ? "#" + r.UInt16() : r.Unicode(nameLength);
        r.UInt16();
        var parameters = new List<KeyValuePair<string, object>>();
        while (r.Remaining > 0)
        {
            string name = r.Unicode(r.Byte());
            r.Byte();
            parameters.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
        }
        if (procedure == "#10" || procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            string sql = Convert.ToString(parameters[0].Value);
            var arguments = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            Respond(response, () => store.Execute(connection, sql, arguments), true);
        }
        else
        {
            var arguments = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            Respond(response, () => store.ExecuteProcedure(connection, procedure, arguments), true);
        }
    }

    private void Respond(TokenWriter response, Func<IEnumerable<StatementResult>> run, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            foreach (StatementResult result in run())
            {
                if (result.Columns != null)
                    response.ResultSet(result);
                response.Done(done, 0x0010 | 0x0001, result.Command, result.RecordsAffected);
            }
            if (rpc)
            {
                // The RPC return status is always 0 in this stub, whereas SQL Server sends the
                // value the procedure returned.
                response.Token(0x79, BitConverter.GetBytes(0));
                response.Done(0xFE, 0, 0xE0, 0);
            }
            else
                response.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException or FormatException or InvalidCastException or OverflowException)
        {
            Console.WriteLine("error: " + e.Message);
            response.Error(e.Message);
            response.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
        }
    }

    /// <summary>
    /// Only begin (5), commit (7) and rollback (8) are acted on. Any other transaction manager
    /// request, such as a save point, gets a plain DONE and no error here, whereas SQL Server
    /// carries it out.
    /// </summary>
    private void TransactionRequest(byte[] payload, TokenWriter response)
    {
        var r = new PayloadReader(payload, SkipAllHeaders(payload));
        int request = r.UInt16();
        byte[] descriptor = BitConverter.GetBytes(transactionId);
        if (request == 5)
        {
            EndTransaction(false);
            transaction = connection.BeginTransaction();
            transactionId++;
            response.EnvChange(8, new byte[] { 8 }.Concat(BitConverter.GetBytes(transactionId)).ToArray(), new byte[] { 0 });
        }
        else if (request == 7 || request == 8)
        {
            EndTransaction(request == 7);
            response.EnvChange(request == 7 ? (byte)9 : (byte)10, new byte[] { 0 }, new byte[] { 8 }.Concat(descriptor).ToArray());
        }
        response.Done(0xFD, 0, 0, 0);
    }

    private void EndTransaction(bool commit)
    {
        if (transaction == null)
            return;
        if (commit)
            transaction.Commit();
        else
            transaction.Rollback();
        transaction.Dispose();
        transaction = null;
    }
}

/// <summary>Reads RPC parameter values by their TYPE_INFO.</summary>
public class PayloadReader
{
    private readonly byte[] data;
    private int position;

    public PayloadReader(byte[] data, int position)
    {
        this.data = data;
        this.position = position;
    }

    public int Remaining => data.Length - position;
    public byte Byte() => data[position++];
    public int UInt16() { int v = BitConverter.ToUInt16(data, position); position += 2; return v; }
    public uint UInt32() { uint v = BitConverter.ToUInt32(data, position); position += 4; return v; }
    public byte[] Bytes(int n) { byte[] b = data.AsSpan(position, n).ToArray(); position += n; return b; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
            {
                Byte();
                int length = Byte();
                if (length == 0)
                    return DBNull.Value;
                byte[] v = Bytes(length);
                return type switch
                {
                    0x26 => length switch { 1 => (long)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                    0x68 => v[0] != 0 ? 1L : 0L,
                    0x6D => length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                    0x6E => (length == 4 ? BitConverter.ToInt32(v) : ((long)BitConverter.ToInt32(v, 0) << 32 | BitConverter.ToUInt32(v, 4))) / 10000m,
                    _ => DateTimeValue(v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                };
            }
            case 0x30: return (long)Byte();
            case 0x34: return (long)BitConverter.ToInt16(Bytes(2));
            case 0x38: return (long)BitConverter.ToInt32(Bytes(4));
            case 0x7F: return BitConverter.ToInt64(Bytes(8));
            case 0x32: return Byte() != 0 ? 1L : 0L;
            case 0x6A: case 0x6C:
            {
                Byte();
                Byte();
                int scale = Byte();
                int length = Byte();
                if (length == 0)
                    return DBNull.Value;
                bool positive = Byte() == 1;
                byte[] magnitude = Bytes(length - 1);
                var value = new System.Numerics.BigInteger(magnitude, isUnsigned: true);
                decimal d = (decimal)value / (decimal)System.Numerics.BigInteger.Pow(10, scale);
                return positive ? d : -d;
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                int maxLength = UInt16();
                bool text = type != 0xA5 && type != 0xAD;
                if (text)
                    Bytes(5);
                byte[] value;
                if (maxLength == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(Bytes(8));
                    if (total == ulong.MaxValue)
                        return DBNull.Value;
                    var ms = new MemoryStream();
                    for (uint chunk = UInt32(); chunk != 0; chunk = UInt32())
                        ms.Write(Bytes((int)chunk));
                    value = ms.ToArray();
                }
                else
                {
                    int length = UInt16();
                    if (length == 0xFFFF)
                        return DBNull.Value;
                    value = Bytes(length);
                }
                if (!text)
                    return value;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(value) : Encoding.Latin1.GetString(value);
            }
            case 0x63: case 0x23:
            {
                UInt32();
                Bytes(5);
                uint length = UInt32();
                if (length == uint.MaxValue)
                    return DBNull.Value;
                byte[] value = Bytes((int)length);
                return type == 0x63 ? Encoding.Unicode.GetString(value) : Encoding.Latin1.GetString(value);
            }
            default:
                throw new InvalidOperationException("Unsupported parameter type 0x" + type.ToString("X2"));
        }
    }

    private static DateTime DateTimeValue(byte[] v)
    {
        if (v.Length == 4)
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0);
    }
}

/// <summary>Writes the token stream of a response.</summary>
public class TokenWriter
{
    private readonly MemoryStream ms = new();

    public byte[] ToArray() => ms.ToArray();

    public static byte[] BVarchar(string s)
    {
        return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    }

    private static byte[] UsVarchar(string s)
    {
        return BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    }

    public void Token(byte token, byte[] data)
    {
        ms.WriteByte(token);
        if (token != 0x79)
            ms.Write(BitConverter.GetBytes((ushort)data.Length));
        ms.Write(data);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
    }

    public void Done(byte token, int status, int command, long count)
    {
        ms.WriteByte(token);
        ms.Write(BitConverter.GetBytes((ushort)status));
        ms.Write(BitConverter.GetBytes((ushort)command));
        ms.Write(BitConverter.GetBytes(count));
    }

    public void Error(string message)
    {
        var e = new MemoryStream();
        e.Write(BitConverter.GetBytes(50000));
        e.WriteByte(1);
        e.WriteByte(16);
        e.Write(UsVarchar(message.Length > 4000 ? message.Substring(0, 4000) : message));
        e.Write(BVarchar("sqlserver-standin"));
        e.Write(BVarchar(""));
        e.Write(BitConverter.GetBytes(1));
        Token(0xAA, e.ToArray());
    }

    public void ResultSet(StatementResult result)
    {
        var types = result.Columns.Select((c, i) => SqlType.For(c.DeclType, c.IsExpression, result.Rows.Select(r => r[i]))).ToList();
        ms.WriteByte(0x81);
        ms.Write(BitConverter.GetBytes((ushort)result.Columns.Count));
        for (int i = 0; i < result.Columns.Count; i++)
        {
            ms.Write(BitConverter.GetBytes(0));
            ms.Write(BitConverter.GetBytes((ushort)0x0009));
            ms.Write(types[i].TypeInfo());
            ms.Write(BVarchar(result.Columns[i].Name));
        }
        foreach (object[] row in result.Rows)
        {
            ms.WriteByte(0xD1);
            for (int i = 0; i < row.Length; i++)
                ms.Write(types[i].Value(row[i]));
        }
    }
}

/// <summary>
/// The SQL Server type a result column is sent as, from its declared SQLite type. An expression has
/// no declared type, only its first value's storage class: when any of its values is not whole it is
/// sent as decimal of their scale, at least 2, as SQL Server sends arithmetic on DECIMAL(18,2).
/// </summary>
public class SqlType
{
    private enum Kind { Int, BigInt, Bit, Decimal, Float, NVarChar }
    private Kind kind;
    private int precision = 18, scale = 2;

    public static SqlType For(string declType, bool isExpression, IEnumerable<object> values)
    {
        var inv = CultureInfo.InvariantCulture;
        int places = !isExpression ? -1 : values.Where(v => v is double or decimal).Select(v => Math.Round(Convert.ToDecimal(v, inv), 10))
            .Where(d => d != decimal.Truncate(d)).Select(d => d.ToString(inv).TrimEnd('0').Split('.')[1].Length).DefaultIfEmpty(-1).Max();
        if (places >= 0)
            declType = "DECIMAL(28," + Math.Max(2, places) + ")";
        string t = (declType ?? "").ToUpperInvariant();
        var type = new SqlType();
        var m = System.Text.RegularExpressions.Regex.Match(t, @"\((\d+)\s*(,\s*(\d+))?\)");
        if (t.Contains("BIGINT")) type.kind = Kind.BigInt;
        else if (t.Contains("INT")) type.kind = Kind.Int;
        else if (t.Contains("BIT") || t.Contains("BOOL")) type.kind = Kind.Bit;
        else if (t.Contains("DEC") || t.Contains("NUMERIC") || t.Contains("MONEY"))
        {
            type.kind = Kind.Decimal;
            if (m.Success)
            {
                type.precision = int.Parse(m.Groups[1].Value);
                type.scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
            }
            else if (t.Contains("MONEY"))
                (type.precision, type.scale) = (19, 4);
        }
        else if (t.Contains("FLOAT") || t.Contains("REAL") || t.Contains("DOUBLE")) type.kind = Kind.Float;
        else type.kind = Kind.NVarChar;
        try
        {
            foreach (object v in values)
            {
                if (type.kind == Kind.Int && !(v is DBNull) && (Convert.ToInt64(v, CultureInfo.InvariantCulture) is long l) && (l > int.MaxValue || l < int.MinValue))
                    type.kind = Kind.BigInt;
                type.Value(v);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            type.kind = Kind.NVarChar;
        }
        return type;
    }

    /// <summary>
    /// Result columns are only ever sent as int, bigint, bit, decimal, float or nvarchar(max).
    /// Dates and other declared types travel as text, and binary values as hex text. SQL Server
    /// sends each column in its own type.
    /// </summary>
    public byte[] TypeInfo() => kind switch
    {
        Kind.Int => new byte[] { 0x26, 4 },
        Kind.BigInt => new byte[] { 0x26, 8 },
        Kind.Bit => new byte[] { 0x68, 1 },
        Kind.Decimal => new byte[] { 0x6A, 17, (byte)precision, (byte)scale },
        Kind.Float => new byte[] { 0x6D, 8 },
        _ => new byte[] { 0xE7, 0xFF, 0xFF }.Concat(TdsSession.Collation).ToArray()
    };

    public byte[] Value(object v)
    {
        bool isNull = v == null || v is DBNull;
        var inv = CultureInfo.InvariantCulture;
        switch (kind)
        {
            case Kind.Int: return isNull ? new byte[] { 0 } : new byte[] { 4 }.Concat(BitConverter.GetBytes(Convert.ToInt32(v, inv))).ToArray();
            case Kind.BigInt: return isNull ? new byte[] { 0 } : new byte[] { 8 }.Concat(BitConverter.GetBytes(Convert.ToInt64(v, inv))).ToArray();
            case Kind.Bit:
                if (isNull) return new byte[] { 0 };
                bool b = v is string s ? (bool.TryParse(s, out bool parsed) ? parsed : Convert.ToInt64(s, inv) != 0) : Convert.ToInt64(v, inv) != 0;
                return new byte[] { 1, (byte)(b ? 1 : 0) };
            case Kind.Float: return isNull ? new byte[] { 0 } : new byte[] { 8 }.Concat(BitConverter.GetBytes(Convert.ToDouble(v, inv))).ToArray();
            case Kind.Decimal:
            {
                if (isNull) return new byte[] { 0 };
                decimal d = Math.Round(Convert.ToDecimal(v, inv), scale, MidpointRounding.AwayFromZero);
                var scaled = new System.Numerics.BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, scale));
                byte[] magnitude = new byte[16];
                scaled.ToByteArray(isUnsigned: true).CopyTo(magnitude, 0);
                return new byte[] { 17, (byte)(d < 0 ? 0 : 1) }.Concat(magnitude).ToArray();
            }
            default:
            {
                if (isNull) return BitConverter.GetBytes(ulong.MaxValue);
                string text = v is double dbl ? dbl.ToString("R", inv) : v is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(v, inv);
                byte[] data = Encoding.Unicode.GetBytes(text);
                var ms = new MemoryStream();
                ms.Write(BitConverter.GetBytes((ulong)data.Length));
                if (data.Length > 0)
                {
                    ms.Write(BitConverter.GetBytes((uint)data.Length));
                    ms.Write(data);
                }
                ms.Write(BitConverter.GetBytes(0u));
                return ms.ToArray();
            }
        }
    }
}
