/*
 * Reads the controller's active mechanical unit and returns it as a serializable snapshot.
 * MotionOperations opens a controller per call and copies four values into MechanicalUnitData.
 * These are the unit's name, its axis count, the current tool name and the work object name.
 * GetActiveMechanicalUnit is the matching DSS Get operation. It takes an empty
 * ActiveMechanicalUnitRequest and replies with that data or a Fault.
 */
using DRAVEVIO.Robotics.ACPM;
using System;
using System.ComponentModel;

using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
    public class MotionOperations : OperationImplementation
    {
        public MotionOperations(ControllerService service) : base(service) { }

        /// <summary>
        /// Copies plain values out of the mechanical unit while the controller is open. The
        /// returned object holds only strings and an int, so it stays usable after the controller
        /// is disposed.
        /// </summary>
        public MechanicalUnitData GetActiveMechanicalUnit()
        {
            MechanicalUnitData data;
            using (DRAVEVIO.Robotics.Controllers.Controller controller = GetController())
            {
                DRAVEVIO.Robotics.Controllers.MotionDomain.MechanicalUnit mechUnit = controller.MotionSystem.ActiveMechanicalUnit;
                // Keeps only the Name of the tool and of the work object, not the objects
                // themselves.
                data = new MechanicalUnitData(mechUnit.Name, mechUnit.NumberOfAxes, mechUnit.Tool.Name, mechUnit.WorkObject.Name);
            }
            return data;
        }
    }

    #region GetActiveMechanicalUnit

    [Description("Get information about the actual mechanical unit.")]
    public class GetActiveMechanicalUnit : Get<ActiveMechanicalUnitRequest, PortSet<MechanicalUnitData, Fault>> 
    {
    }

    [Description("Requests the current mechanical unit.")]
    [DataContract()]
    public class ActiveMechanicalUnitRequest 
    {
        public ActiveMechanicalUnitRequest()
        {
        }
    }

    [DataContract()]
    public class MechanicalUnitData
    {
        private string _name;
        private int _noOfAxes;
        private string _tool;
        private string _workObject;

        /// <summary>
        /// Defaults to empty strings and zero axes, which is also the state a deserializer starts
        /// from before filling in the members.
        /// </summary>
        public MechanicalUnitData() : this(String.Empty, 0, String.Empty, String.Empty) { }

        public MechanicalUnitData(string name, int noOfAxes, string tool, string workObject)
        {
            _name = name;
            _noOfAxes = noOfAxes;
            _tool = tool;
            _workObject = workObject;
        }

        [Description("Name of the mechanical unit.")]
        [DataMember()]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [Description("Number of axes in mechanical unit.")]
        [DataMember()]
        public int NoOfAxes
        {
            get { return _noOfAxes; }
            set { _noOfAxes = value; }
        }

        [Description("Name of the current tool.")]
        [DataMember()]
        public string Tool
        {
            get { return _tool; }
            set { _tool = value; }
        }

        [Description("Name of current work object.")]
        [DataMember()]
        public string WorkObject
        {
            get { return _workObject; }
            set { _workObject = value; }
        }
    }

    #endregion GetActiveMechanicalUnit
}
