// Stand-in for Microsoft SQL Server (not the real server): a small TDS 7.4 listener on
// 127.0.0.1:1433 for the real Microsoft.Data.SqlClient / EF Core SqlServer provider
// (Encrypt=False). Every SQL batch and sp_executesql call is translated from the T-SQL the
// DairyPro code sends into MariaDB SQL and handed on to MariaDB through MySqlConnector;
// MariaDB's results and errors are sent back as TDS tokens. Transactions the client begins
// (SqlTransaction, TransactionScope) run as MariaDB transactions.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

var mariaDb = Environment.GetEnvironmentVariable("DAIRYPRO_MARIADB")
    ?? "Server=127.0.0.1;Port=3306;Database=DairyPro;User ID=dairypro;Password=dairypro;SslMode=None;TreatTinyAsBoolean=False;AllowUserVariables=True";
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, mariaDb).RunAsync());
}

class TdsSession
{
    const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _client;
    readonly NetworkStream _net;
    readonly string _mariaDb;
    MySqlConnection? _db;
    int _packetSize = 4096;

    public TdsSession(TcpClient client, string mariaDb)
    {
        _client = client; _net = client.GetStream(); _mariaDb = mariaDb;
    }

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var (type, payload) = await ReadMessageAsync();
                if (payload == null) break;
                switch (type)
                {
                    case PreLogin:  await SendAsync(PreLoginAnswer()); break;
                    case Login7:    await SendAsync(await LoginAsync(payload)); break;
                    case SqlBatch:  await SendAsync(await ExecuteAsync(BatchText(payload), new())); break;
                    case Rpc:       await SendAsync(await RpcAsync(payload)); break;
                    case Attention: var w = new TokenWriter(); w.Done(0x0020, 0, 0); await SendAsync(w); break;
                    case TransactionManager: await SendAsync(await TransactionAsync(payload)); break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException) { }
        finally { _db?.Dispose(); _client.Dispose(); }
    }

    // ── Packets ─────────────────────────────────────────────────────────────
    async Task<(byte, byte[]?)> ReadMessageAsync()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        while (true)
        {
            if (!await ReadExactAsync(header)) return (0, null);
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!await ReadExactAsync(data)) return (0, null);
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    async Task<bool> ReadExactAsync(byte[] buf)
    {
        for (int read = 0; read < buf.Length;)
        {
            int n = await _net.ReadAsync(buf.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    async Task SendAsync(TokenWriter w)
    {
        var data = w.ToArray();
        int size = w.PayloadSize, id = 1;
        for (int at = 0; at < data.Length || at == 0; at += size)
        {
            int len = Math.Min(size, data.Length - at);
            bool last = at + len >= data.Length;
            var packet = new byte[len + 8];
            packet[0] = 0x04; packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((len + 8) >> 8); packet[3] = (byte)(len + 8);
            packet[6] = (byte)id++;
            Array.Copy(data, at, packet, 8, len);
            await _net.WriteAsync(packet);
            if (last) break;
        }
    }

    // ── Login ───────────────────────────────────────────────────────────────
    TokenWriter PreLoginAnswer()
    {
        // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS
        var w = new TokenWriter(_packetSize);
        byte[] data = { 16, 0, 0x10, 0x00, 0, 0, 0x02, 0x00, 0x00 };
        (byte token, int offset, int length)[] options = { (0, 0, 6), (1, 6, 1), (2, 7, 1), (3, 8, 0), (4, 8, 1) };
        int start = options.Length * 5 + 1;
        foreach (var (token, offset, length) in options)
            w.Bytes(token, (byte)((start + offset) >> 8), (byte)(start + offset), 0, (byte)length);
        w.Bytes(0xFF);
        w.Bytes(data);
        return w;
    }

    /// <summary>
    /// Only the packet size is read from the login packet. The user name, password and requested
    /// database are ignored, so any login succeeds once MariaDB opens and the database is always
    /// reported as DairyPro. SQL Server, by contrast, checks the credentials and switches to the
    /// requested database.
    /// </summary>
    async Task<TokenWriter> LoginAsync(byte[] login)
    {
        _packetSize = BitConverter.ToInt32(login, 8);
        var w = new TokenWriter(_packetSize);
        try
        {
            _db = new MySqlConnection(_mariaDb);
            await _db.OpenAsync();
            await using var cmd = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',PIPES_AS_CONCAT')", _db);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            w.Error(18456, "Login failed: " + ex.Message);
            w.Done(0x0002, 0, 0);
            return w;
        }
        w.EnvChange(1, "DairyPro");
        w.EnvChange(4, _packetSize.ToString());
        w.EnvChange(7, Collation, Collation.Length);
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Bytes(0xAD); w.UShort(1 + 4 + 1 + name.Length + 4);
        w.Bytes(1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2));
        w.Bytes(name);
        w.Bytes(16, 0, 0x10, 0x00);
        w.Done(0, 0, 0);
        return w;
    }

    // ── Requests ────────────────────────────────────────────────────────────
    // both start with ALL_HEADERS, whose first 4 bytes are its own length
    static string BatchText(byte[] payload)
    {
        int at = BitConverter.ToInt32(payload, 0);
        return Encoding.Unicode.GetString(payload, at, payload.Length - at);
    }

    /// <summary>
    /// The procedure name or id is skipped and the first parameter is run as SQL text; the second
    /// parameter is dropped and the rest are bound by name. SQL Server runs the named procedure,
    /// which gives the same result only for sp_executesql-style calls.
    /// </summary>
    async Task<TokenWriter> RpcAsync(byte[] payload)
    {
        var r = new TdsReader(payload, BitConverter.ToInt32(payload, 0));
        int nameLen = r.UShort();
        if (nameLen != 0xFFFF) r.Skip(nameLen * 2);
        else r.UShort();
        r.UShort(); // option flags
        var values = new List<(string Name, object Value)>();
        while (r.More) values.Add(r.Parameter());
        var sql = values.Count > 0 ? values[0].Value as string ?? "" : "";
        var named = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
        return await ExecuteAsync(sql, named);
    }

    // TM_BEGIN_XACT (5), TM_COMMIT_XACT (7) and TM_ROLLBACK_XACT (8) as a MariaDB transaction of this session
    async Task<TokenWriter> TransactionAsync(byte[] payload)
    {
        var w = new TokenWriter(_packetSize);
        int request = BitConverter.ToUInt16(payload, BitConverter.ToInt32(payload, 0));
        try
        {
            // Any request other than begin (5) and commit (7) runs ROLLBACK, and the isolation
            // level and name in a begin request are ignored, unlike SQL Server, which honours
            // them.
            await using var cmd = new MySqlCommand(request == 5 ? "START TRANSACTION" : request == 7 ? "COMMIT" : "ROLLBACK", _db);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (MySqlException ex)
        {
            w.Error(50000 + ex.Number, ex.Message);
            w.Done(0x0002, 0, 0);
            return w;
        }
        // Every transaction gets descriptor 1, where SQL Server issues a distinct descriptor for
        // each transaction.
        var descriptor = BitConverter.GetBytes(1L);
        if (request == 5) w.EnvChange(8, descriptor, descriptor.Length);
        else { w.Bytes(0xE3); w.UShort(3 + descriptor.Length); w.Bytes((byte)(request == 7 ? 9 : 10), 0, (byte)descriptor.Length); w.Bytes(descriptor); }
        w.Done(0, 0, 0);
        return w;
    }

    async Task<TokenWriter> ExecuteAsync(string tsql, Dictionary<string, object> parameters)
    {
        var w = new TokenWriter(_packetSize);
        try
        {
            var sql = await TranslateAsync(tsql);
            await using var cmd = new MySqlCommand(sql, _db);
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            var results = new List<ResultSet>();
            int affected;
            await using (var rdr = await cmd.ExecuteReaderAsync())
            {
                do
                {
                    if (rdr.FieldCount == 0) continue;
                    var set = new ResultSet(rdr);
                    while (await rdr.ReadAsync()) set.Add(rdr);
                    results.Add(set);
                } while (await rdr.NextResultAsync());
                affected = rdr.RecordsAffected;
            }
            for (int i = 0; i < results.Count; i++)
            {
                results[i].Write(w);
                w.Done((ushort)(0x0010 | (i < results.Count - 1 ? 0x0001 : 0)), 0xC1, results[i].Rows.Count);
            }
            if (results.Count == 0) w.Done(0x0010, 0xC5, Math.Max(affected, 0));
        }
        catch (MySqlException ex)
        {
            // Error numbers are 50000 plus the MariaDB error number, so clients see these rather
            // than SQL Server's own error numbers.
            w.Error(50000 + ex.Number, ex.Message);
            w.Done(0x0002, 0, 0);
        }
        return w;
    }

    // ── T-SQL → MariaDB ─────────────────────────────────────────────────────
    static readonly Regex Exec = new(@"^\s*EXEC(?:UTE)?\s+(?:dbo\.)?(\w+)\s*(.*?)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static readonly Regex Top = new(@"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static readonly Regex Convert103 = new(@"CONVERT\s*\(\s*NVARCHAR\s*,\s*([^,()]+?)\s*,\s*103\s*\)", RegexOptions.IgnoreCase);

    async Task<string> TranslateAsync(string sql)
    {
        var exec = Exec.Match(sql);
        if (exec.Success)
        {
            var args = exec.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            await using var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @p AND ORDINAL_POSITION > 0", _db);
            cmd.Parameters.AddWithValue("@p", exec.Groups[1].Value);
            var count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            while (args.Count < count) args.Add("NULL");
            // Trailing arguments the call leaves out are filled with NULL up to the procedure's
            // parameter count, where SQL Server would use each parameter's declared default. For
            // example, three arguments to a five-parameter procedure become CALL p(a, b, c, NULL,
            // NULL).
            return $"CALL {exec.Groups[1].Value}({string.Join(", ", args)})";
        }
        // TOP is rewritten only when the whole text starts with SELECT TOP n, which becomes a
        // trailing LIMIT n. TOP in a subquery or after DISTINCT is passed through unchanged.
        sql = Top.Replace(sql, m => $"{m.Groups[1].Value}{m.Groups[3].Value} LIMIT {m.Groups[2].Value}");
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Convert103.Replace(sql, m => $"DATE_FORMAT({m.Groups[1].Value},'%d/%m/%Y')");
        // Only a + next to a string literal becomes ||, which the PIPES_AS_CONCAT mode set at
        // login turns into concatenation. A + between two columns or variables stays numeric
        // addition, unlike SQL Server, where it concatenates strings.
        sql = Regex.Replace(sql, @"'\s*\+", "' ||");
        return Regex.Replace(sql, @"\+\s*'", "|| '");
    }
}

// ── A buffered MariaDB result set and its TDS form ─────────────────────────
class ResultSet
{
    enum Kind { Int, Decimal, Float, Text, Date, DateTime }

    readonly string[] _names;
    readonly Kind[] _kinds;
    public readonly List<object?[]> Rows = new();

    public ResultSet(MySqlDataReader rdr)
    {
        _names = new string[rdr.FieldCount];
        _kinds = new Kind[rdr.FieldCount];
        for (int i = 0; i < rdr.FieldCount; i++)
        {
            _names[i] = rdr.GetName(i);
            var t = rdr.GetFieldType(i);
            _kinds[i] =
                t == typeof(decimal) ? Kind.Decimal :
                t == typeof(double) || t == typeof(float) ? Kind.Float :
                t == typeof(DateTime) ? (rdr.GetDataTypeName(i) == "DATE" ? Kind.Date : Kind.DateTime) :
                t.IsPrimitive ? Kind.Int : Kind.Text;
        }
    }

    public void Add(MySqlDataReader rdr)
    {
        var row = new object?[_names.Length];
        for (int i = 0; i < row.Length; i++) row[i] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
        Rows.Add(row);
    }

    public void Write(TokenWriter w)
    {
        var sizes = new byte[_names.Length];
        var scales = new byte[_names.Length];
        for (int i = 0; i < _names.Length; i++)
        {
            var values = Rows.Select(r => r[i]).Where(v => v != null).ToList();
            sizes[i] = (byte)(_kinds[i] == Kind.Int && values.Any(v => Convert.ToInt64(v) is > int.MaxValue or < int.MinValue) ? 8 : 4);
            scales[i] = (byte)(_kinds[i] == Kind.Decimal ? values.Select(v => (int)((decimal)v!).Scale).DefaultIfEmpty(0).Max() : 0);
        }

        w.Bytes(0x81); w.UShort(_names.Length);
        for (int i = 0; i < _names.Length; i++)
        {
            w.Bytes(0, 0, 0, 0, 0x01, 0x00); // user type, flags: nullable
            switch (_kinds[i])
            {
                case Kind.Int:      w.Bytes(0x26, sizes[i]); break;
                case Kind.Decimal:  w.Bytes(0x6A, 17, 38, scales[i]); break;
                case Kind.Float:    w.Bytes(0x6D, 8); break;
                case Kind.Date:     w.Bytes(0x28); break;
                case Kind.DateTime: w.Bytes(0x2A, 7); break;
                default:            w.Bytes(0xE7, 0xFF, 0xFF); w.Bytes(0x09, 0x04, 0xD0, 0x00, 0x34); break;
            }
            w.BVarChar(_names[i]);
        }

        foreach (var row in Rows)
        {
            w.Bytes(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var v = row[i];
                if (v == null)
                {
                    if (_kinds[i] == Kind.Text) w.Long(-1); else w.Bytes(0);
                    continue;
                }
                switch (_kinds[i])
                {
                    case Kind.Int:
                        var n = Convert.ToInt64(v);
                        w.Bytes(sizes[i]);
                        w.Bytes(sizes[i] == 4 ? BitConverter.GetBytes((int)n) : BitConverter.GetBytes(n));
                        break;
                    case Kind.Decimal:
                        var d = (decimal)v;
                        var magnitude = new BigInteger(decimal.Truncate(Math.Abs(d) * Pow10(scales[i])));
                        var bytes = new byte[16];
                        magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                        w.Bytes(17, (byte)(d < 0 ? 0 : 1));
                        w.Bytes(bytes);
                        break;
                    case Kind.Float:
                        w.Bytes(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                        break;
                    case Kind.Date:
                        w.Bytes(3); w.Date((DateTime)v);
                        break;
                    case Kind.DateTime:
                        var dt = (DateTime)v;
                        w.Bytes(8);
                        w.Bytes(BitConverter.GetBytes(dt.TimeOfDay.Ticks)[..5]);
                        w.Date(dt);
                        break;
                    default:
                        w.Plp(Encoding.Unicode.GetBytes(v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!));
                        break;
                }
            }
        }
    }

    static decimal Pow10(int n) { decimal p = 1; while (n-- > 0) p *= 10; return p; }
}

// ── Writes a TDS token stream; knows where packet boundaries fall ──────────
class TokenWriter
{
    readonly MemoryStream _ms = new();
    public readonly int PayloadSize;

    public TokenWriter(int packetSize = 4096) { PayloadSize = packetSize - 8; }

    public byte[] ToArray() => _ms.ToArray();
    public void Bytes(params byte[] b) => _ms.Write(b);
    public void UShort(int v) => Bytes((byte)v, (byte)(v >> 8));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Bytes((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void Date(DateTime d) => Bytes(BitConverter.GetBytes((int)(d.Date - DateTime.MinValue).TotalDays)[..3]);

    public void Done(ushort status, ushort command, long rows)
    {
        Bytes(0xFD); UShort(status); UShort(command); Long(rows);
    }

    public void EnvChange(byte type, string newValue) =>
        EnvChange(type, Encoding.Unicode.GetBytes(newValue), newValue.Length);

    // the new value with its length (characters or bytes by type), an empty old value
    public void EnvChange(byte type, byte[] newValue, int newLength)
    {
        Bytes(0xE3); UShort(3 + newValue.Length);
        Bytes(type, (byte)newLength); Bytes(newValue); Bytes(0);
    }

    public void Error(int number, string message)
    {
        var msg = Encoding.Unicode.GetBytes(message);
        var server = Encoding.Unicode.GetBytes("DairyPro");
        Bytes(0xAA); UShort(4 + 1 + 1 + 2 + msg.Length + 1 + server.Length + 1 + 4);
        // Severity is always 16 and state 1, where SQL Server reports each error's own severity
        // and state.
        Bytes(BitConverter.GetBytes(number)); Bytes(1, 16);
        UShort(message.Length); Bytes(msg);
        Bytes((byte)(server.Length / 2)); Bytes(server);
        Bytes(0); Bytes(0, 0, 0, 0);
    }

    // NVARCHAR(MAX) value, in chunks that end on packet boundaries
    public void Plp(byte[] value)
    {
        Long(value.Length);
        for (int at = 0; at < value.Length;)
        {
            int room = PayloadSize - (int)(_ms.Position % PayloadSize) - 4;
            if (room < 2) room += PayloadSize;
            int len = Math.Min(value.Length - at, room & ~1);
            Bytes(BitConverter.GetBytes(len));
            _ms.Write(value, at, len);
            at += len;
        }
        Bytes(0, 0, 0, 0);
    }
}

// ── Reads RPC parameters as SqlClient sends them ───────────────────────────
class TdsReader
{
    readonly byte[] _b;
    int _at;

    public TdsReader(byte[] b, int at) { _b = b; _at = at; }

    public bool More => _at < _b.Length;
    public byte Byte() => _b[_at++];
    public int UShort() { int v = _b[_at] | _b[_at + 1] << 8; _at += 2; return v; }
    public void Skip(int n) => _at += n;
    byte[] Take(int n) { var r = _b[_at..(_at + n)]; _at += n; return r; }

    public (string, object) Parameter()
    {
        var name = Encoding.Unicode.GetString(Take(Byte() * 2));
        Byte(); // status flags
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            {
                Byte();
                int len = Byte();
                if (len == 0) return (name, DBNull.Value);
                var v = Take(len);
                return (name, type == 0x68 ? v[0] != 0 :
                              type == 0x6D ? (len == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v)) :
                              len switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) });
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                Byte(); Byte();
                byte scale = Byte();
                int len = Byte();
                if (len == 0) return (name, DBNull.Value);
                bool positive = Byte() == 1;
                var m = new byte[16];
                Take(len - 1).CopyTo(m, 0);
                return (name, new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, scale));
            }
            case 0x28: // DATEN
            {
                int len = Byte();
                return len == 0 ? (name, DBNull.Value) : (name, DateFrom(Take(3)));
            }
            case 0x2A: // DATETIME2N
            {
                byte scale = Byte();
                int len = Byte();
                if (len == 0) return (name, DBNull.Value);
                var v = Take(len);
                var time = new byte[8];
                v[..(len - 3)].CopyTo(time, 0);
                long ticks = BitConverter.ToInt64(time);
                for (int s = scale; s < 7; s++) ticks *= 10;
                return (name, DateFrom(v[(len - 3)..]).AddTicks(ticks));
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                int len = Byte();
                if (len == 0) return (name, DBNull.Value);
                var v = Take(len);
                return len == 8
                    ? (name, new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0)))
                    : (name, new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2)));
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            {
                int max = UShort();
                Skip(5); // collation
                if (max != 0xFFFF)
                {
                    int len = UShort();
                    return len == 0xFFFF ? (name, DBNull.Value) : (name, Encoding.Unicode.GetString(Take(len)));
                }
                if (BitConverter.ToInt64(_b, _at) == -1) { _at += 8; return (name, DBNull.Value); }
                _at += 8;
                var text = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) != 0;) text.Write(Take(chunk));
                return (name, Encoding.Unicode.GetString(text.ToArray()));
            }
            default:
                throw new NotSupportedException($"TDS type 0x{type:X2} is not handled by the stand-in.");
        }
    }

    static DateTime DateFrom(byte[] v) => DateTime.MinValue.AddDays(v[0] | v[1] << 8 | v[2] << 16);
}
