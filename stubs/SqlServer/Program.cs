// Stand-in for SQL Server, which cannot be had on these machines: a TDS 7.4 listener that answers what
// Mono's managed SqlClient sends for this project's calls (login, SQL batches, sp_executesql and stored
// procedure RPCs, SqlBulkCopy), keeping the data in SQLite. T-SQL is turned into SQLite by the rules in Translate.
// Usage: mono SqlServerStandIn.exe Web.config data-file schema-script
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Mono.Data.Sqlite;

class Program
{
    static void Main(string[] args)
    {
        string connectionString = XDocument.Load(args[0]).Descendants("add")
            .First(e => (string)e.Attribute("name") == "WPTConnectionString").Attribute("connectionString").Value;
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
        string[] server = builder.DataSource.Split(',');
        bool isNew = !File.Exists(args[1]);
        SqliteConnection db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        if (isNew)
        {
            Session setup = new Session(db, builder.InitialCatalog);
            setup.Run("CREATE TABLE sqlserver_procedures (Name nvarchar(128) PRIMARY KEY, Body text)", null, false);
            foreach (string batch in Regex.Split(File.ReadAllText(args[2]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                setup.Run(batch, null, false);
            }
        }
        TcpListener listener = new TcpListener(Dns.GetHostAddresses(server[0])[0], server.Length > 1 ? int.Parse(server[1]) : 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint + ", data in " + args[1]);
        Console.Out.Flush();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Session session = new Session(db, builder.InitialCatalog);
            new Thread(() => session.Serve(client)) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    const byte IntN = 0x26, FltN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7;
    const ushort More = 0x01, Error = 0x02, Count = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static readonly string[] Boundaries = { "IF", "ELSE", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "EXEC", "EXECUTE", "SET" };

    readonly SqliteConnection db;
    readonly string database;
    readonly MemoryStream output = new MemoryStream();
    readonly BinaryWriter w;
    Stream stream;
    bool fmtOnly;
    string bulkTable;
    byte doneToken = 0xFD;

    public Session(SqliteConnection db, string database)
    {
        this.db = db;
        this.database = database;
        w = new BinaryWriter(output, Encoding.Unicode);
    }

    public void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = Receive(out type)) != null)
                {
                    // All sessions share one SQLite connection and this lock, so batches from
                    // different connections run one at a time, unlike SQL Server, which runs
                    // sessions concurrently.
                    lock (db)
                    {
                        try
                        {
                            Handle(type, new BinaryReader(new MemoryStream(message), Encoding.Unicode));
                        }
                        catch (Exception ex)
                        {
                            WriteError(ex.Message);
                        }
                    }
                    Send(0x04);
                }
            }
        }
        catch (IOException)
        {
            // the client has gone
        }
    }

    byte[] Receive(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header))
            {
                return null;
            }
            type = header[0];
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(data))
            {
                return null;
            }
            message.Write(data, 0, data.Length);
        }
        while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
            {
                return false;
            }
        }
        return true;
    }

    void Send(byte type)
    {
        byte[] data = output.ToArray();
        output.SetLength(0);
        for (int offset = 0, packet = 1; ; offset += 4088, packet++)
        {
            int length = Math.Min(4088, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 }, 0, 8);
            stream.Write(data, offset, length);
            if (last)
            {
                return;
            }
        }
    }

    void Handle(byte type, BinaryReader r)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: version 11.0, encryption not supported, no instance, no MARS
                w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
                break;
            // Any login is accepted: no field of LOGIN7 is read and no user or password is
            // checked, as SQL Server does; the reply always names the connection string's catalog
            // and a fixed packet size of 4096.
            case 0x10: // LOGIN7
                Token(0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
                Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                Token(0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
                Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 11, 0, 0, 0 }); });
                Done(0, 0, 0);
                break;
            case 0x01: // SQL batch
                r.ReadBytes(r.ReadInt32() - 4);
                Run(new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2)), null, false);
                break;
            case 0x03: // RPC
                r.ReadBytes(r.ReadInt32() - 4);
                ushort nameLength = r.ReadUInt16();
                string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
                r.ReadUInt16();
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(r, ReadTypeInfo(r))));
                }
                if (procedure == "sp_executesql")
                {
                    Run((string)parameters[0].Value, parameters.Skip(2), true);
                }
                else
                {
                    Run("EXEC " + procedure, parameters, true);
                }
                break;
            case 0x07: // bulk load: COLMETADATA, ROWs, DONE
                ReadBulk(r);
                break;
            case 0x06: // attention
                Done(0x20, 0, 0);
                break;
        }
    }

    // Runs a batch; an RPC's batch ends with RETURNSTATUS and DONEPROC, a SQL batch's with DONE.
    public void Run(string batch, IEnumerable<KeyValuePair<string, object>> parameters, bool rpc)
    {
        doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        batch = Regex.Replace(batch, "--[^\r\n]*", "");
        // A procedure is stored only when the batch is CREATE PROC[EDURE] name AS body, so it
        // declares no parameters; a call's named values are bound as they stand into each
        // statement of the body, whereas SQL Server needs them declared and checks them.
        Match procedure = Regex.Match(batch, @"^\s*CREATE\s+PROC(EDURE)?\s+(\S+)\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (procedure.Success)
        {
            Sqlite("INSERT OR REPLACE INTO sqlserver_procedures VALUES (@name, @body)", new Dictionary<string, object> { { "@name", Unqualified(procedure.Groups[2].Value) }, { "@body", procedure.Groups[3].Value } });
            Done(More, 0, 0);
        }
        else
        {
            RunStatements(batch, (parameters ?? new KeyValuePair<string, object>[0]).ToDictionary(p => p.Key, p => p.Value));
        }
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
        }
        doneToken = rpc ? (byte)0xFE : (byte)0xFD;
        Done(0, 0, 0);
    }

    void RunStatements(string text, Dictionary<string, object> values)
    {
        for (int position = 0; position < text.Length;)
        {
            ExecuteNext(text, ref position, true, values);
        }
    }

    void ExecuteNext(string batch, ref int position, bool run, Dictionary<string, object> values)
    {
        string statement = NextStatement(batch, ref position);
        // The only IF form run here is IF [NOT] EXISTS (query) with an optional ELSE, and each
        // branch is just the single statement that follows; SQL Server accepts any Boolean
        // condition and BEGIN...END blocks.
        Match condition = Regex.Match(statement, @"^IF\s+(NOT\s+)?EXISTS\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (condition.Success)
        {
            bool holds = run && Sqlite("SELECT EXISTS(" + Translate(condition.Groups[2].Value) + ")", values).Equals(1L) != condition.Groups[1].Success;
            ExecuteNext(batch, ref position, run && holds, values);
            int next = position;
            if (string.Equals(NextStatement(batch, ref next), "ELSE", StringComparison.OrdinalIgnoreCase))
            {
                position = next;
                ExecuteNext(batch, ref position, run && !holds, values);
            }
        }
        else if (run && statement.Length > 0)
        {
            Execute(statement, values);
        }
    }

    // The next statement: up to a ';' or a statement's first keyword outside parentheses, strings and [names].
    static string NextStatement(string batch, ref int position)
    {
        while (position < batch.Length && (char.IsWhiteSpace(batch[position]) || batch[position] == ';'))
        {
            position++;
        }
        int start = position, depth = 0;
        string first = null;
        for (int i = position; i < batch.Length; i++)
        {
            char c = batch[i];
            if (c == '[')
            {
                i = Math.Max(i, batch.IndexOf(']', i));
            }
            else if (c == '\'')
            {
                do
                {
                    i = batch.IndexOf('\'', i + 1);
                }
                while (i >= 0 && i + 1 < batch.Length && batch[i + 1] == '\'' && ++i > 0);
                i = i < 0 ? batch.Length : i;
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (c == ';' && depth == 0)
            {
                position = i + 1;
                return batch.Substring(start, i - start).Trim();
            }
            else if (char.IsLetter(c) && (i == 0 || !IsWordChar(batch[i - 1])))
            {
                int end = i;
                while (end < batch.Length && IsWordChar(batch[end]))
                {
                    end++;
                }
                string word = batch.Substring(i, end - i).ToUpperInvariant();
                if (first == null)
                {
                    first = word;
                }
                else if (depth == 0 && Boundaries.Contains(word) && !(word == "SET" && first == "UPDATE"))
                {
                    position = i;
                    return batch.Substring(start, i - start).Trim();
                }
                i = end - 1;
            }
        }
        position = batch.Length;
        return batch.Substring(start).Trim();
    }

    static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '.';
    }

    void Execute(string statement, Dictionary<string, object> values)
    {
        Match m;
        if ((m = Regex.Match(statement, @"^SET\s+FMTONLY\s+(ON|OFF)$", RegexOptions.IgnoreCase)).Success)
        {
            fmtOnly = m.Groups[1].Value.ToUpperInvariant() == "ON";
        }
        else if ((m = Regex.Match(statement, @"^INSERT\s+BULK\s+(\S+)", RegexOptions.IgnoreCase)).Success)
        {
            bulkTable = m.Groups[1].Value;
        }
        else if ((m = Regex.Match(statement, @"^EXEC(UTE)?\s+(\S+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            string name = Unqualified(m.Groups[2].Value);
            // This procedure is answered from SQLite's column list with NULL collations, unlike
            // SQL Server, which reports each column's collation.
            if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
            {
                Query("SELECT cid + 1 AS colid, name, NULL AS tds_collation, NULL AS collation_name FROM pragma_table_info(@table)",
                    new Dictionary<string, object> { { "@table", Unqualified(m.Groups[3].Value.Trim().TrimStart('N').Trim('\'')) } });
                return;
            }
            object body = Sqlite("SELECT Body FROM sqlserver_procedures WHERE Name = @name", new Dictionary<string, object> { { "@name", name } });
            if (body == null)
            {
                throw new Exception("Could not find stored procedure '" + name + "'.");
            }
            RunStatements((string)body, values);
            return;
        }
        else if (!statement.StartsWith("SET", StringComparison.OrdinalIgnoreCase))
        {
            Query(Translate(statement), values);
            return;
        }
        Done(More, 0, 0);
    }

    // The rules that turn this project's T-SQL into SQLite.
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bN'", "'");
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
        // @@TRANCOUNT always reads 0 here; SQL Server counts the session's open transactions.
        sql = Regex.Replace(sql, @"@@trancount", "0", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bgetdate\(\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bsys\.tables\b", "(SELECT name AS Name, name AS Object_ID FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bObject_ID\s*\(([^()]*)\)", "$1", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"^(SELECT\s+)TOP\s+(\d+)\s+(.*)$", "$1$3 LIMIT $2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string identity = @"\[?int\]?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?";
        if (Regex.IsMatch(sql, identity, RegexOptions.IgnoreCase))
        {
            // SQLite numbers rows only through an INTEGER PRIMARY KEY: the identity column becomes it, the table's own key a UNIQUE constraint.
            sql = Regex.Replace(sql, identity, "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"PRIMARY\s+KEY\s+(NON)?CLUSTERED", "UNIQUE", RegexOptions.IgnoreCase);
        }
        sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\)\s*WITH\s*\([^()]*\)", ")", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\bON\s+\[PRIMARY\]", "", RegexOptions.IgnoreCase);
    }

    static string Unqualified(string name)
    {
        return name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
    }

    SqliteCommand Command(string sql, Dictionary<string, object> values)
    {
        SqliteCommand command = new SqliteCommand(sql, db);
        foreach (KeyValuePair<string, object> value in values ?? new Dictionary<string, object>())
        {
            command.Parameters.AddWithValue(value.Key, value.Value is DateTime ? ((DateTime)value.Value).ToString("yyyy-MM-dd HH:mm:ss.fff") : value.Value);
        }
        return command;
    }

    object Sqlite(string sql, Dictionary<string, object> values)
    {
        using (SqliteCommand command = Command(sql, values))
        {
            return command.ExecuteScalar();
        }
    }

    // Runs one statement: a result set as COLMETADATA and ROWs (none under FMTONLY), then its DONE with the row count.
    void Query(string sql, Dictionary<string, object> values)
    {
        using (SqliteCommand command = Command(sql, values))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            if (reader.FieldCount == 0)
            {
                bool counted = Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);
                Done((ushort)(More | (counted ? Count : 0)), 0xC3, Math.Max(0, reader.RecordsAffected));
                return;
            }
            byte[] types = new byte[reader.FieldCount];
            int[] lengths = new int[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                TypeCode code = Type.GetTypeCode(reader.GetFieldType(i));
                bool smallInteger = code == TypeCode.Int32 || code == TypeCode.Int16 || code == TypeCode.Byte || code == TypeCode.Boolean;
                // Result columns go out as one of four TDS types: whole numbers and booleans as
                // INTN, floating and decimal values as FLTN, dates as DATETIMN and all else as
                // NVARCHAR(4000); SQL Server sends each column's declared type, such as DECIMAL or
                // BIT.
                types[i] = code == TypeCode.DateTime ? DateTimeN : code == TypeCode.Double || code == TypeCode.Single || code == TypeCode.Decimal ? FltN
                    : smallInteger || code == TypeCode.Int64 ? IntN : NVarChar;
                lengths[i] = types[i] == NVarChar ? 8000 : smallInteger ? 4 : 8;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(types[i]);
                if (types[i] == NVarChar)
                {
                    w.Write((ushort)lengths[i]);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)lengths[i]);
                }
                BVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            while (!fmtOnly && reader.Read())
            {
                rows++;
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    WriteValue(types[i], lengths[i], reader.GetValue(i));
                }
            }
            Done(More | Count, 0xC1, rows);
        }
    }

    void ReadBulk(BinaryReader r)
    {
        r.ReadByte();
        int columns = r.ReadUInt16();
        byte[] types = new byte[columns];
        string[] names = new string[columns];
        for (int i = 0; i < columns; i++)
        {
            r.ReadBytes(6);
            types[i] = ReadTypeInfo(r);
            names[i] = "@" + new string(r.ReadChars(r.ReadByte()));
        }
        string insert = "INSERT INTO " + Unqualified(bulkTable) + " (" + string.Join(", ", names.Select(n => "[" + n.Substring(1) + "]")) + ") VALUES (" + string.Join(", ", names) + ")";
        long rows = 0;
        while (r.ReadByte() == 0xD1)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            for (int i = 0; i < columns; i++)
            {
                values[names[i]] = ReadValue(r, types[i]);
            }
            using (SqliteCommand command = Command(insert, values))
            {
                rows += command.ExecuteNonQuery();
            }
        }
        Done(Count, 0xF0, rows);
    }

    // Reads a TYPE_INFO: the type, then its maximum length and, for NVARCHAR, its collation.
    static byte ReadTypeInfo(BinaryReader r)
    {
        byte type = r.ReadByte();
        r.ReadBytes(type == NVarChar ? 7 : 1);
        return type;
    }

    static object ReadValue(BinaryReader r, byte type)
    {
        if (type == NVarChar)
        {
            int size = r.ReadUInt16();
            return size == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(size));
        }
        int length = r.ReadByte();
        if (length == 0)
        {
            return DBNull.Value;
        }
        switch (type)
        {
            case IntN:
                return length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            case FltN:
                return length == 4 ? r.ReadSingle() : r.ReadDouble();
            case DateTimeN:
                return Epoch.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
        }
        throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
    }

    void WriteValue(byte type, int length, object value)
    {
        if (type == NVarChar)
        {
            byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
            w.Write(text ?? new byte[0]);
            return;
        }
        w.Write((byte)(value is DBNull ? 0 : length));
        if (value is DBNull)
        {
            return;
        }
        if (type == DateTimeN)
        {
            DateTime time = Convert.ToDateTime(value);
            w.Write((time.Date - Epoch).Days);
            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else if (type == FltN)
        {
            w.Write(Convert.ToDouble(value));
        }
        else if (length == 4)
        {
            w.Write(Convert.ToInt32(value));
        }
        else
        {
            w.Write(Convert.ToInt64(value));
        }
    }

    void Done(ushort status, ushort command, long count)
    {
        w.Write(doneToken);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    void WriteError(string message)
    {
        doneToken = 0xFD;
        Token(0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)message.Length); t.Write(message.ToCharArray()); BVarChar(t, "stand-in"); BVarChar(t, ""); t.Write(1); });
        Done(Error, 0, 0);
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
        MemoryStream data = new MemoryStream();
        body(new BinaryWriter(data, Encoding.Unicode));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter t, string value)
    {
        t.Write((byte)value.Length);
        t.Write(value.ToCharArray());
    }
}
