namespace Simple.Data
{
    /// <summary>
    /// The kind of statement a builder renders.
    /// </summary>
    public enum SqlType
    {
        Select,
        Insert,
        Update,
        Delete,
        Count
    }
}
