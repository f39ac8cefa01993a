namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// Reads a named connection string and its ADO.NET provider name (for DbProviderFactories).
    /// </summary>
    public interface IConnectionString
    {
        /// <summary>
        /// The connection string name this reader was made for.
        /// </summary>
        string ConnStrKey { get; }

        string GetConnectionString(string key, out string providerName);

        /// <summary>
        /// Same as GetConnectionString(ConnStrKey, out providerName).
        /// </summary>
        string GetConnectionString(out string providerName);
    }
}
