/*
 * Holds the contract identifier that names this service to DSS, as a constant string.
 */
using Microsoft.Dss.Core.Attributes;

namespace Microsoft.Robotics.Services.Simulation.SimulatedEnvironment
{
    public sealed class Contract
    {
        public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/simulatedenvironment.html";
    }
}
