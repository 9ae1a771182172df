namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Container for all validation methods for Cert chain validations that are specified in the Constraint
    /// </summary>
    public interface IConstraints
    {
        /// <summary>
        /// True when the validation info satisfies this constraint.
        /// </summary>
        bool Verify(IValidationInfo info);    
    }
}
