using System.Net.NetworkInformation;

namespace Shared.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message with the native error code the exception carries.
        /// </summary>
        public static string GetMessage(this NetworkInformationException exception)
        {
            return $"{exception.Message} (error code {exception.ErrorCode})";
        }
    }
}
