// Stand-in for System.Data.OleDb. Mono has no OLE DB and the Jet/ACE providers are Windows-only.
// It serves one provider, Microsoft.Jet.OLEDB.4.0, over an SQLite file through Mono.Data.Sqlite,
// with only the members this project calls: positional ? parameters, Jet's CDate(text) giving the
// database's timestamp text, and SQLite errors as OleDbException.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection
    {
        internal const string JetProvider = "Microsoft.Jet.OLEDB.4.0";
        internal SqliteConnection Inner;

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(CDateFunction));
        }

        public OleDbConnection() : this(string.Empty)
        {
        }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public void Open()
        {
            if (Inner != null)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            }
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object provider, source;
            builder.TryGetValue("Provider", out provider);
            if (!JetProvider.Equals(provider as string, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format("The '{0}' provider is not registered on the local machine.", provider));
            }
            builder.TryGetValue("Data Source", out source);
            // Backslashes in Data Source are turned into slashes, so a Windows-style path from the
            // ini opens on Mono; System.Data.OleDb hands the path to the provider unchanged.
            string path = Convert.ToString(source).Replace('\\', '/');
            if (!File.Exists(path))
            {
                throw new OleDbException(string.Format("Could not find file '{0}'.", path), null);
            }
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = path;
            SqliteConnection connection = new SqliteConnection(sqlite.ConnectionString);
            Run(() => { connection.Open(); return 0; });
            Inner = connection;
        }

        public void Close()
        {
            if (Inner != null)
            {
                Inner.Close();
                Inner = null;
            }
        }

        public OleDbCommand CreateCommand()
        {
            OleDbCommand command = new OleDbCommand();
            command.Connection = this;
            return command;
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(Run(() => OpenInner().BeginTransaction()));
        }

        internal SqliteConnection OpenInner()
        {
            if (Inner == null)
            {
                throw new InvalidOperationException("The connection is closed.");
            }
            return Inner;
        }

        internal static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException ex)
            {
                throw new OleDbException(ex.Message, ex);
            }
        }
    }

    public sealed class OleDbCommand
    {
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        // SQLite has one transaction per connection, so every command on it takes part.
        public OleDbTransaction Transaction { get; set; }

        public OleDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(OleDbConnection.Run(() => (DbDataReader)CreateSqliteCommand().ExecuteReader()));
        }

        public int ExecuteNonQuery()
        {
            return OleDbConnection.Run(() => CreateSqliteCommand().ExecuteNonQuery());
        }

        /// <summary>
        /// The command's Transaction property is never read here. System.Data.OleDb throws
        /// InvalidOperationException when the connection has a pending local transaction and the
        /// command's Transaction is not set to it; this stub runs the command either way.
        /// </summary>
        private SqliteCommand CreateSqliteCommand()
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("The Connection property has not been initialized.");
            }
            SqliteCommand command = Connection.OpenInner().CreateCommand();
            command.CommandText = CommandText;
            foreach (object value in parameters.Values)
            {
                SqliteParameter parameter = new SqliteParameter();
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        // Parameters are positional: the name is only a label.
        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(value);
        }
    }

    public sealed class OleDbDataReader
    {
        private readonly DbDataReader inner;

        internal OleDbDataReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public bool HasRows
        {
            get { return inner.HasRows; }
        }

        public object this[int ordinal]
        {
            get { return inner[ordinal]; }
        }

        public bool Read()
        {
            return OleDbConnection.Run(() => inner.Read());
        }

        public void Close()
        {
            inner.Close();
        }

        public int GetOrdinal(string name)
        {
            return inner.GetOrdinal(name);
        }

        public int GetInt32(int ordinal)
        {
            return inner.GetInt32(ordinal);
        }

        public string GetString(int ordinal)
        {
            return inner.GetString(ordinal);
        }

        public object GetValue(int ordinal)
        {
            return inner.GetValue(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return inner.IsDBNull(ordinal);
        }
    }

    public sealed class OleDbTransaction
    {
        private readonly DbTransaction inner;

        internal OleDbTransaction(DbTransaction inner)
        {
            this.inner = inner;
        }

        public void Commit()
        {
            OleDbConnection.Run(() => { inner.Commit(); return 0; });
        }

        public void Rollback()
        {
            OleDbConnection.Run(() => { inner.Rollback(); return 0; });
        }
    }

    public sealed class OleDbException : ExternalException
    {
        internal OleDbException(string message, Exception inner) : base(message, inner)
        {
            HResult = unchecked((int)0x80004005);
        }
    }

    public sealed class OleDbEnumerator
    {
        /// <summary>
        /// Lists the providers served: name in column 0, description in column 2.
        /// </summary>
        public static OleDbDataReader GetRootEnumerator()
        {
            DataTable table = new DataTable();
            table.Columns.Add("SOURCES_NAME");
            table.Columns.Add("SOURCES_PARSENAME");
            table.Columns.Add("SOURCES_DESCRIPTION");
            // System.Data.OleDb lists the OLE DB providers registered on the machine; this stub
            // always returns this one fixed row.
            table.Rows.Add(OleDbConnection.JetProvider, OleDbConnection.JetProvider, "Microsoft Jet 4.0 provider over SQLite (stand-in)");
            return new OleDbDataReader(table.CreateDataReader());
        }
    }

    /// <summary>
    /// Jet's CDate(text): parses a date in the current culture and gives the database's timestamp
    /// text, yyyy-MM-dd HH:mm:ss, so that it compares with the stored timestamps.
    /// </summary>
    [SqliteFunction(Name = "CDate", Arguments = 1, FuncType = FunctionType.Scalar)]
    public sealed class CDateFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime value = DateTime.Parse(Convert.ToString(args[0], CultureInfo.CurrentCulture), CultureInfo.CurrentCulture);
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
