/*
 * Direct SqlClient checks on the server (connection, sysadmin role, version, database exists)
 * and the read-write login with its user in the product database.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Brabenia.TimeCard.DbMgr.Direct
{
    /// <summary>
    /// A single shared connection is opened lazily by Open and reused by every check until Dispose.
    /// _database names the product database, which can differ from the database the connection
    /// opens in.
    /// </summary>
    public class TcDbRequestManager : IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly string _connectionString;
        private readonly string _database;

        /// <summary>
        /// The connection targets master, so the checks work before the product database exists.
        /// _database is set after the chained constructor has run and replaces the "master" that it
        /// read. For example, ("localhost", "SQLTIMECARD", "TIMECARD", "sa", pw) connects to master
        /// with _database "TIMECARD".
        /// </summary>
        public TcDbRequestManager(string host, string instance, string database, string user, string password)
            : this(ContextTIMECARD.CreateConnection(user, password, host, instance, "master"))
        {
            _database = database;
        }

        public TcDbRequestManager(string connectionString)
        {
            _connectionString = connectionString;
            _connection = new SqlConnection(connectionString);
            // Database reads Initial Catalog from the connection string without opening the
            // connection.
            _database = _connection.Database;
        }

        /// <summary>
        /// Opens the server connection; a failure throws when throwOnError is set, else gives false.
        /// </summary>
        public bool CheckConnection(bool throwOnError)
        {
            try
            {
                Open();
                return true;
            }
            catch (Exception)
            {
                // throwOnError chooses between passing the SqlClient exception on to the caller
                // and reducing it to false.
                if (throwOnError)
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Only a result of 1 gives true.
        /// </summary>
        public bool CheckServerRoleIsSysAdmin(string user) => Convert.ToInt32(Scalar(_connection, "SELECT IS_SRVROLEMEMBER('sysadmin', @name)", user)) == 1;

        public bool CheckServerVersionGreaterThan13()
        {
            // ServerVersion can be read only on an open connection, so the connection is opened
            // first. For example, "13.00.5026" has major 13 and gives false, while "15.00.2000"
            // gives true.
            Open();
            return new Version(_connection.ServerVersion).Major > 13;
        }

        public bool DbExists(string name) => Convert.ToInt32(Scalar(_connection, "SELECT COUNT(*) FROM sys.databases WHERE name = @name", name)) > 0;

        /// <summary>
        /// Creates the login, or sets its password when it exists, and gives it read and write
        /// access to this manager's database.
        /// </summary>
        public void CreateUserRW(string user, string password)
        {
            // An existing login gets its password reset through sp_password, with a null old
            // password. A new login is created with _database as its default database, so running
            // this again updates the login instead of failing.
            if (Convert.ToInt32(Scalar(_connection, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @name", user)) > 0)
                Procedure(_connection, "sp_password", ("@old", DBNull.Value), ("@new", password), ("@loginame", user));
            else
                Procedure(_connection, "sp_addlogin", ("@loginame", user), ("@passwd", password), ("@defdb", _database));

            // A second connection is used so that ChangeDatabase switches only it, and the shared
            // connection stays on its own database. The user is granted database access only when
            // it is missing, then added to the reader and writer roles.
            using (var database = new SqlConnection(_connectionString))
            {
                database.Open();
                database.ChangeDatabase(_database);
                if (Convert.ToInt32(Scalar(database, "SELECT COUNT(*) FROM sys.database_principals WHERE name = @name", user)) == 0)
                    Procedure(database, "sp_grantdbaccess", ("@loginame", user));
                Procedure(database, "sp_addrolemember", ("@rolename", "db_datareader"), ("@membername", user));
                Procedure(database, "sp_addrolemember", ("@rolename", "db_datawriter"), ("@membername", user));
            }
        }

        public void Dispose() => _connection.Dispose();

        private void Open()
        {
            // Only a closed connection is opened, so repeated checks reuse the open one.
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        private object Scalar(SqlConnection connection, string sql, string name)
        {
            // Only the shared connection is opened here. Any other connection must already be
            // open, as it is in CreateUserRW.
            if (connection == _connection)
                Open();
            using (var command = new SqlCommand(sql, connection))
            {
                // Names always go in as the @name parameter and are never pasted into the SQL
                // text.
                command.Parameters.AddWithValue("@name", name);
                return command.ExecuteScalar();
            }
        }

        private static void Procedure(SqlConnection connection, string procedure, params (string Name, object Value)[] parameters)
        {
            using (var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure })
            {
                // AddWithValue takes the type from each value, and DBNull.Value passes SQL NULL.
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                command.ExecuteNonQuery();
            }
        }
    }
}

namespace eAU_DbMgr.Direct
{
    /// <summary>
    /// Adds nothing to its base, so the eAU database is checked and given its login with the same
    /// code.
    /// </summary>
    public class EAUDbRequestManager : Brabenia.TimeCard.DbMgr.Direct.TcDbRequestManager
    {
        public EAUDbRequestManager(string host, string instance, string database, string user, string password) : base(host, instance, database, user, password) { }

        public EAUDbRequestManager(string connectionString) : base(connectionString) { }
    }
}
