namespace Torritix.CDA.Entitlement.Contracts.Enums
{
    /// <summary>
    /// The answer to a download request: requested, or no such entitlement for this device.
    /// </summary>
    public enum EnumRequestStatus
    {
        Requested,
        NotFound
    }
}
