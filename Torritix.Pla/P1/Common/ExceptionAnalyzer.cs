using System;
using System.Text.RegularExpressions;

namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// Keeps secrets (SAS signatures and tokens, keys) out of exceptions that are logged or handed
    /// to the caller.
    /// </summary>
    internal static class ExceptionAnalyzer
    {
        private static readonly Regex SensitiveData = new Regex(@"((?:sig|SharedAccessSignature|SharedAccessKey|Authorization|PlatinumHmac)\s*[=:]\s*)[^;&\s""]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the exception itself when its text holds no secret, else an exception of the
        /// same text with the secrets masked.
        /// </summary>
        internal static Exception HideSensitiveData(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            string text = exception.ToString();
            if (!SensitiveData.IsMatch(text))
            {
                return exception;
            }

            return new Exception(SensitiveData.Replace(text, "$1***"));
        }
    }
}
