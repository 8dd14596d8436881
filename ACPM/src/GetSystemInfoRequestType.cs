/*
 * Empty data contract with no members, used as the request body of GetSystemInfo.
 */
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
    [DataContract]
    public class GetSystemInfoRequestType
    {
    }
}
