// Stand-in for System.Data.OleDb, which Mono does not implement ("OleDb is not implemented").
// Compiled into FileSync.exe, where its types take the place of System.Data's own. Only the
// members FileSync calls. The Jet provider (Microsoft.Jet.OLEDB.*) opens the connection string's
// Data Source as a SQLite file through Mono.Data.Sqlite, which runs the same SQL ([Group], ?
// parameters); no other provider is registered on this machine.
namespace System.Data.OleDb
{
    using System.Collections;
    using System.Data.Common;
    using Mono.Data.Sqlite;

    public enum OleDbType { Date, DBTimeStamp, Integer, VarWChar }

    public sealed class OleDbConnection
    {
        private readonly string m_connectionString;
        private SqliteConnection m_connection;

        public OleDbConnection(string connectionString)
        {
            m_connectionString = connectionString;
        }

        public ConnectionState State
        {
            get { return m_connection == null ? ConnectionState.Closed : m_connection.State; }
        }

        internal SqliteConnection Connection
        {
            get { return m_connection; }
        }

        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = m_connectionString };
            string provider = builder.ContainsKey("Provider") ? (string)builder["Provider"] : "";
            if (!provider.StartsWith("Microsoft.Jet.OLEDB.", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The '" + provider + "' provider is not registered on the local machine.");
            m_connection = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
            m_connection.Open();
        }

        public void Close()
        {
            if (m_connection != null)
                m_connection.Close();
            m_connection = null;
        }
    }

    public sealed class OleDbParameter
    {
        internal OleDbParameter(OleDbType type)
        {
            Type = type;
        }

        internal OleDbType Type { get; }

        public object Value { get; set; }
    }

    /// <summary>Parameters bind by position, in the order they are added.</summary>
    public sealed class OleDbParameterCollection : IEnumerable
    {
        private readonly ArrayList m_items = new ArrayList();

        /// <summary>
        /// The name is dropped here, whereas System.Data.OleDb keeps it as ParameterName. OleDb
        /// also binds ? markers by position.
        /// </summary>
        public OleDbParameter Add(string name, OleDbType type)
        {
            var parameter = new OleDbParameter(type);
            m_items.Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string name, OleDbType type, int size)
        {
            // size is ignored in this stub, while System.Data.OleDb stores it as the parameter's
            // Size.
            return Add(name, type);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public sealed class OleDbCommand
    {
        private readonly OleDbParameterCollection m_parameters = new OleDbParameterCollection();

        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }

        public OleDbParameterCollection Parameters
        {
            get { return m_parameters; }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Create())
                return command.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Create().ExecuteReader());
        }

        private SqliteCommand Create()
        {
            SqliteCommand command = Connection.Connection.CreateCommand();
            command.CommandText = CommandText;
            foreach (OleDbParameter p in m_parameters)
            {
                DbType type = p.Type == OleDbType.VarWChar ? DbType.String
                    : p.Type == OleDbType.Integer ? DbType.Int32 : DbType.DateTime;
                command.Parameters.Add(new SqliteParameter(type, p.Value));
            }
            return command;
        }
    }

    public sealed class OleDbDataReader
    {
        private readonly SqliteDataReader m_reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public object this[string name]
        {
            get { return m_reader[name]; }
        }

        public bool Read()
        {
            return m_reader.Read();
        }

        public void Close()
        {
            m_reader.Close();
        }
    }
}
