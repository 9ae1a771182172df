/*
 * Delegate signatures for subscribers to HSA error and message events.
 */
namespace Torritix.D3.Core.Hsa
{
    public delegate void HsaErrorEventHandler(object sender, HsaErrorEventArgs e);

    public delegate void HsaMessageEventHandler(object sender, HsaMessageEventArgs e);
}
