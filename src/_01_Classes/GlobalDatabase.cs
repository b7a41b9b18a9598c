/*
 * Locates the program's two stores: a SQLite file whose folder comes from QUARODOR_HOME or else
 * the roaming application-data folder, and a MongoDB client whose server comes from QUARODOR_MONGO
 * or else localhost. The client is built once, when the class is first used, and the three
 * database handles are taken from it at the same moment. EnsureSchema has to run before any SQLite
 * read or write relies on the tables. It creates the folder, then runs every CREATE TABLE IF NOT
 * EXISTS statement in one command, so an existing file keeps its data.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;

namespace QuaroDor._01_Classes;

/// <summary>
/// The program's local SQLite file (folder from the setting QUARODOR_HOME) and its MongoDB databases
/// (server from the setting QUARODOR_MONGO): membership, expiry dates and strategy hints.
/// </summary>
public static class GlobalDatabase
{
    /// <summary>
    /// Read on each access, so later connections follow any change to QUARODOR_HOME, and an empty
    /// value counts as unset. For example, with it set to /data the path is /data/QuaroDor.sqlite.
    /// </summary>
    public static string SqLitePath => Path.Combine(
        Environment.GetEnvironmentVariable("QUARODOR_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroDor"),
        "QuaroDor.sqlite");

    /// <summary>
    /// The server address is read only once, when the class is first touched, so a later change to
    /// QUARODOR_MONGO has no effect on this client.
    /// </summary>
    private static readonly MongoClient MongoClient = new(
        Environment.GetEnvironmentVariable("QUARODOR_MONGO") is { Length: > 0 } uri ? uri : "mongodb://localhost:27017");

    public static IMongoDatabase? MongoDatabase1 { get; } = MongoClient.GetDatabase("Membership");
    public static IMongoDatabase? ExpiryDatabase { get; } = MongoClient.GetDatabase("Expiry");
    public static IMongoDatabase HintsDatabase { get; } = MongoClient.GetDatabase("Hints");
    public static string? MongoCollectionName { get; set; }

    /// <summary>
    /// Reads only from the Membership database (MongoDatabase1), never from Expiry or Hints.
    /// </summary>
    public static IMongoCollection<BsonDocument> GetCollection(string name) =>
        MongoDatabase1!.GetCollection<BsonDocument>(name);

    /// <summary>
    /// Each call returns a new connection that is not yet open, and the caller opens and disposes
    /// it.
    /// </summary>
    public static SqliteConnection GetSqLiteConnection() => new($"Data Source={SqLitePath}");

    /// <summary>
    /// Creates the SQLite file and every table the program uses when they are missing.
    /// </summary>
    public static void EnsureSchema()
    {
        // The folder must exist before SQLite can create the file in it, and CreateDirectory does
        // nothing when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(SqLitePath)!);
        using var connection = GetSqLiteConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // The whole script runs as one command, and Microsoft.Data.Sqlite executes its statements
        // in turn.
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column list shared by the three option chain tables. It ends with the closing bracket and
    /// semicolon, so Schema appends it straight after each table name.
    /// </summary>
    private const string OptionChainColumns = @"(Strike INTEGER,
        CETimeValue REAL, CELTP REAL, CEChange REAL, CEIV REAL, CEChangeOI INTEGER, CETotalOI INTEGER, CEVolume INTEGER,
        CEInterpretation TEXT, CEDelta TEXT, CEGamma TEXT, CETheta TEXT, CEVega TEXT,
        PETimeValue REAL, PELTP REAL, PEChange REAL, PEIV REAL, PEChangeOI INTEGER, PETotalOI INTEGER, PEVolume INTEGER,
        PEInterpretation TEXT, PEDelta TEXT, PEGamma TEXT, PETheta TEXT, PEVega TEXT);";

    /// <summary>
    /// Index is quoted because it is an SQL keyword. Strike in the bar chart tables is UNIQUE, so
    /// the constraint rejects inserting a strike that is already present.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS SetUp (FullName TEXT, MimenexID TEXT);
CREATE TABLE IF NOT EXISTS Image (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProfilePic BLOB);
CREATE TABLE IF NOT EXISTS LoginID (Login TEXT, Password TEXT);
CREATE TABLE IF NOT EXISTS Security (Question TEXT, Answer TEXT);
CREATE TABLE IF NOT EXISTS RememberBiometrics (ID INTEGER PRIMARY KEY, Status TEXT);
CREATE TABLE IF NOT EXISTS RememberLogin (Status TEXT);
CREATE TABLE IF NOT EXISTS BrokerIND (Name TEXT, Capital REAL);
CREATE TABLE IF NOT EXISTS AccountIND (Date TEXT, Name TEXT, Capital REAL, NetProfit REAL);
CREATE TABLE IF NOT EXISTS Journal (WCDate TEXT, Type TEXT, Style TEXT, Account TEXT, MonthYear TEXT, Strategy TEXT,
    EntryDate TEXT, ExitDate TEXT, EntryTime TEXT, ExitTime TEXT, Symbol TEXT, Strike REAL, Option TEXT, Trade TEXT,
    Quantity REAL, Leverage TEXT, EntryPrice REAL, ExitPrice REAL, Brokerage REAL, PnL REAL, Gross REAL,
    Candle TEXT, Chart TEXT, Indicator TEXT, Logic TEXT, Emotions TEXT, Comments TEXT);
CREATE TABLE IF NOT EXISTS Disclaimer (Name TEXT, DateTime TEXT, Page TEXT);
CREATE TABLE IF NOT EXISTS Tbl_16_License (TraderCode TEXT);
CREATE TABLE IF NOT EXISTS Underlying (""Index"" TEXT, Value REAL, IntradayPCR REAL, TotalPCR REAL, Parameter REAL,
    Trend TEXT, Support REAL, Resistance REAL);
CREATE TABLE IF NOT EXISTS NiftyChangeOI (Time TEXT, CEChangeOI REAL, PEChangeOI REAL);
CREATE TABLE IF NOT EXISTS BankniftyChangeOI (Time TEXT, CEChangeOI REAL, PEChangeOI REAL);
CREATE TABLE IF NOT EXISTS FinniftyChangeOI (Time TEXT, CEChangeOI REAL, PEChangeOI REAL);
CREATE TABLE IF NOT EXISTS NiftyOptionChain " + OptionChainColumns + @"
CREATE TABLE IF NOT EXISTS BankniftyOptionChain " + OptionChainColumns + @"
CREATE TABLE IF NOT EXISTS FinniftyOptionChain " + OptionChainColumns + @"
CREATE TABLE IF NOT EXISTS NiftyBarChart (Strike INTEGER UNIQUE, PutOI REAL, CallOI REAL);
CREATE TABLE IF NOT EXISTS BankniftyBarChart (Strike INTEGER UNIQUE, PutOI REAL, CallOI REAL);
CREATE TABLE IF NOT EXISTS FinniftyBarChart (Strike INTEGER UNIQUE, PutOI REAL, CallOI REAL);";
}
