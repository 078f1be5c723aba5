namespace Simple.Data
{
    /// <summary>
    /// The database a Db talks to; SqlClient is the value Db leaves for any other provider name.
    /// </summary>
    public enum ProviderType
    {
        SqlClient,
        SQLite,
        OracleClient,
        OleDb
    }
}
