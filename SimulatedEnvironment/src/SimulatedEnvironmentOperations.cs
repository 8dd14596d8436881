using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using W3CSoap = W3C.Soap;

namespace Microsoft.Robotics.Services.Simulation.SimulatedEnvironment
{
    ///<summary>
    /// Defines the set of operations the service supports
    ///</summary>
    [ServicePort()]
    public class SimulatedEnvironmentOperations : Microsoft.Ccr.Core.PortSet<
        DsspDefaultLookup,
        DsspDefaultDrop,
        Get,
        Replace>
    {
    }

    #region Get
    /// <summary>
    /// The generic Dss Get operation
    /// </summary>
	public class Get : Get<GetRequestType, Microsoft.Ccr.Core.PortSet<SimulatedEnvironmentState, W3CSoap.Fault>>
	{
	}
    #endregion

    #region Replace
    /// <summary>
    /// Replace operation
    /// </summary>
    public class Replace : Replace <SimulatedEnvironmentState, Microsoft.Ccr.Core.PortSet<DefaultReplaceResponseType, W3CSoap.Fault>>
    {
    }
    #endregion
}
