/*
 * Exposes a single string constant, Identifier, on a sealed class with no other members.
 */
namespace DRAVEVIO.Robotics.ACPM
{
    [System.ComponentModel.DescriptionAttribute("Implementation class for Contract.")]
    public sealed class Contract
    {
        
        public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/tallador.html";
    }
}
