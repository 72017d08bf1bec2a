namespace Shared.Http
{
    public static class HttpResponseCode
    {
        /// <summary>
        /// The statuses a controller answers when what the user typed was refused: 400, 401, 403
        /// and 422.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode is 400 or 401 or 403 or 422;
        }
    }
}
