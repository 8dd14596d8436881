/*
 * Holds the contract identifier string that names the simulated ball cannon service.
 */
namespace Microsoft.Robotics.Services.Simulation.BallCannon
{
    using Microsoft.Dss.Core.DsspHttp;
    using Microsoft.Xna.Framework;

    public sealed class Contract
    {
		public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/simulatedballcannon.html";    
	}                       
}
