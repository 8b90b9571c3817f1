namespace Sellevan.Selvilin.Dashboard.Cws
{
    /// <summary>
    /// A route result in the success, fail and error envelope.
    /// </summary>
    public sealed class DashboardReply
    {
        /// <summary>
        /// Status is the envelope word and HttpStatus is set apart from it, so "fail" travels with
        /// either 200 or 400.
        /// </summary>
        private DashboardReply(string status, object data, int httpStatus)
        {
            Status = status;
            Data = data;
            HttpStatus = httpStatus;
        }

        public string Status { get; private set; }

        public object Data { get; private set; }

        public int HttpStatus { get; private set; }

        /// <summary>The request was understood and has been done.</summary>
        public static DashboardReply Success(object data)
        {
            return new DashboardReply("success", data, 200);
        }

        /// <summary>The request was understood, but could not be done.</summary>
        public static DashboardReply Fail(string message)
        {
            // 200 because the request itself was sound. Only BadRequest pairs "fail" with 400.
            return new DashboardReply("fail", message, 200);
        }

        /// <summary>The request could not be understood or honoured.</summary>
        public static DashboardReply BadRequest(string message)
        {
            return new DashboardReply("fail", message, 400);
        }

        /// <summary>This device could not do it; it is not a question about the request.</summary>
        public static DashboardReply Error(string message)
        {
            // The message becomes Data, as in Fail.
            return new DashboardReply("error", message, 500);
        }
    }
}
