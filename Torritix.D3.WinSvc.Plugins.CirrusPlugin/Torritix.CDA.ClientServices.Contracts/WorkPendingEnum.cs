/*
 * Lists the two answers to whether the service has work pending.
 */
namespace Torritix.CDA.ClientServices.Contracts
{
    public enum WorkPendingEnum
    {
        NoWork,
        WorkPending
    }
}
