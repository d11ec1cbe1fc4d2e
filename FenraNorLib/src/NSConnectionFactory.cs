namespace FenraNorLib
{
    public static class NSConnectionFactory
    {
        /// <summary>
        /// A connection of the given type with from in the first place and to in the second.
        /// </summary>
        public static NSConnection CreateConnection(NSConnectionType type, MidaBexDevice from, MidaBexDevice to)
        {
            return new NSConnection
            {
                Device1 = from,
                Device2 = to,
                Type = type,
                ConnectionString = from.Serial + ":" + to.Serial
            };
        }
    }
}
