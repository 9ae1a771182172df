using System.Threading;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the LanguageCulture metadata value
    /// </summary>
    public class LanguageCulture : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public LanguageCulture(string existingValue, IWin32Logging logger)
            : base(existingValue, true, logger)
        {

        }

        /// <summary>
        /// Gets the current culture of the running thread.
        /// </summary>
        /// <returns>Language culture as a string</returns>
        protected override Task<string> GetNewValue()
        {
            // This is the culture of the thread running this method, which may differ from the
            // user's or the UI culture.
            return Task.FromResult(Thread.CurrentThread.CurrentCulture.Name);
        }
    }
}
