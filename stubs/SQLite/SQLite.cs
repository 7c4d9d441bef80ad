// Stands for System.Data.SQLite (the ADO.NET SQLite provider the code was written against): its
// names are mapped onto Mono's provider, Mono.Data.Sqlite (a fork of System.Data.SQLite 1.0.x with
// "Sqlite" casing), which loads on every platform Mono runs on. Each project that uses SQLite links
// this file through SQLite.props.
global using SQLiteCommand = Mono.Data.Sqlite.SqliteCommand;
global using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
global using SQLiteDataReader = Mono.Data.Sqlite.SqliteDataReader;
global using SQLiteErrorCode = Mono.Data.Sqlite.SQLiteErrorCode;
global using SQLiteException = Mono.Data.Sqlite.SqliteException;
global using SQLiteFunction = Mono.Data.Sqlite.SqliteFunction;
global using SQLiteFunctionAttribute = Mono.Data.Sqlite.SqliteFunctionAttribute;
global using SQLiteParameter = Mono.Data.Sqlite.SqliteParameter;
global using SQLiteTransaction = Mono.Data.Sqlite.SqliteTransaction;
global using FunctionType = Mono.Data.Sqlite.FunctionType;

namespace System.Data.SQLite
{
    /// <summary>
    /// The code names SQLiteFunction.RegisterFunction fully qualified.
    /// </summary>
    internal static class SQLiteFunction
    {
        public static void RegisterFunction(Type type)
        {
            Mono.Data.Sqlite.SqliteFunction.RegisterFunction(type);
        }
    }

    /// <summary>
    /// SQLiteConnection.BackupDatabase, which Mono's provider lacks: the source database is written
    /// whole into the destination's file (which must still be empty) with VACUUM INTO.
    /// </summary>
    internal static class SQLiteConnectionExtensions
    {
        public static void BackupDatabase(this Mono.Data.Sqlite.SqliteConnection source, Mono.Data.Sqlite.SqliteConnection destination,
            string destinationName, string sourceName, int pages, object callback, int retryMilliseconds)
        {
            using (Mono.Data.Sqlite.SqliteCommand command = source.CreateCommand())
            {
                command.CommandText = string.Format("VACUUM [{0}] INTO @File", sourceName);
                command.Parameters.AddWithValue("@File", new Mono.Data.Sqlite.SqliteConnectionStringBuilder(destination.ConnectionString).DataSource);
                command.ExecuteNonQuery();
            }
        }
    }
}
