namespace ConverterService
{
    /// <summary>
    /// Holds the one process-wide ConnectionPool, built once on first use of the type.
    /// </summary>
    public sealed class ConnectionPoolSingleton
    {
        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static ConnectionPoolSingleton()
        {
            Instance = new ConnectionPool();
        }

        public static ConnectionPool Instance { get; private set; }

        private ConnectionPoolSingleton() { }
    }
}
