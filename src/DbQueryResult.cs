/*
 * Carries the outcome of a database operation as five strings: a code, a message, a message for
 * the user interface, detail and the failing SQL. The parameterless constructor starts with
 * CodeType.COMMON.SUCCESS and all text empty.
 */
namespace DatabaseWorker
{
    public class DbQueryResult
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public string ErrorSql { get; set; }
        public string UiMessage { get; set; }

        public DbQueryResult()
            : this(CodeType.COMMON.SUCCESS, "", "", "", "")
        {
        }

        public DbQueryResult(string code, string message, string uiMessage, string detail, string errorSql) {
            this.SetFields(code, message, uiMessage, detail, errorSql);
        }


        /// <summary>
        /// Arguments put uiMessage before detail, unlike the property order, so callers must match
        /// it.
        /// </summary>
        public void SetFields(string code, string message, string uiMessage, string detail, string errorSql)
        {
            this.Code = code;
            this.Message = message;
            this.Detail = detail;
            this.ErrorSql = errorSql;
            this.UiMessage = uiMessage;
        }
    }
}
