namespace DatabaseWorker
{
    /// <summary>
    /// Codes that a DbQueryResult carries: PostgreSQL's SQLSTATE values.
    /// </summary>
    public static class CodeType
    {
        public static class COMMON
        {
            /// <summary>
            /// successful_completion
            /// </summary>
            public const string SUCCESS = "00000";
        }
    }
}
