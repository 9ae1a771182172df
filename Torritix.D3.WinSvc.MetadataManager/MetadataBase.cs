/*
 * Holds one metadata value that is either reused from a stored value or fetched afresh through the
 * subclass's GetNewValue, and records whether a fetched value differs from the stored one.
 * ValueHasChanged is meaningful only after GetValue has been awaited.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager
{
    public abstract class MetadataBase
    {
        protected string ExistingValue { get; }
        protected bool MustRetrieveEveryTime { get; }
        public bool ValueHasChanged { get; private set; }

        /// <summary>
        /// Because this is a MEF import allowing recomposition, composition may set or replace the
        /// logger given to the constructor.
        /// </summary>
        [Import(AllowRecomposition = true)]
        public IWin32Logging Logger { get; set; }

        protected MetadataBase(string existingValue, bool mustRetrieveEveryTime, IWin32Logging logger)
        {
            this.ExistingValue = existingValue;
            this.MustRetrieveEveryTime = mustRetrieveEveryTime;
            this.Logger = logger;
        }

        protected abstract Task<string> GetNewValue();

        public async Task<string> GetValue()
        {
            // A null or empty stored value always forces a fetch, even when MustRetrieveEveryTime
            // is false.
            if (this.MustRetrieveEveryTime || string.IsNullOrEmpty(this.ExistingValue))
            {
                string newValue = await this.GetNewValue();
                // Either value may be null.
                this.ValueHasChanged = !string.Equals(newValue, this.ExistingValue);
                return newValue;
            }

            // Reusing the stored value always counts as unchanged.
            this.ValueHasChanged = false;
            return this.ExistingValue;
        }
    }
}
