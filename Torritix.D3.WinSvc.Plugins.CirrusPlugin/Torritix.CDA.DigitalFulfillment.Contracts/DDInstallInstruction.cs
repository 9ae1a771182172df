/*
 * One install step: its instruction kind and its text value.
 */
namespace Torritix.CDA.DigitalFulfillment.Contracts
{
    public class DDInstallInstruction
    {
        public InstructType InstructionType { get; set; }
        public string InstructionValue { get; set; }
    }
}
