/*
 * Data contracts exchanged by the RAPID operations. A RapidDataNameRef picks one variable by
 * module and name. A RapidDataValue carries that pair plus the value as text. A
 * RapidDataSubscriptionRequest holds an array of references. A RapidList holds the variable names
 * of one module. A RapidModuleNameRef names a module. RapidOperations reads variables from a
 * RapidDataNameRef and answers with a RapidDataValue. It writes from a RapidDataValue, lists a
 * module's variables into a RapidList, and subscribes from an array of references. Its ModuleSink
 * reports each change as a new RapidDataValue.
 */
using System.ComponentModel;
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>Reference to a RAPID variable instance.</summary>
    [DataContract]
    [Description("Reference to a RAPID variable instance.")]
    public class RapidDataNameRef
    {
        private string _name;
        private string _module;

        public RapidDataNameRef()
            : this(string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Takes the name first and the module second, which is the reverse of the field order
        /// above. The parameterless constructor sets both to empty strings.
        /// </summary>
        public RapidDataNameRef(string name, string module)
        {
            _name = name;
            _module = module;
        }

        [DataMember]
        [Description("Name of RAPID module.")]
        public string Module
        {
            get { return _module; }
            set { _module = value; }
        }

        [Description("Name of RAPID variable.")]
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    /// <summary>Holds the value of a RAPID data variable.</summary>
    [Description("Holds the value of a RAPID data variable.")]
    [DataContract]
    public class RapidDataValue
    {
        private string _module;
        private string _name;
        private string _value;

        public RapidDataValue()
            : this(string.Empty, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// The argument order is name, module, value. RapidOperations fills value from a variable's
        /// StringValue and writes it back to StringValue in SetRapidData, so it is always the
        /// controller's text form.
        /// </summary>
        public RapidDataValue(string name, string module, string value)
        {
            _name = name;
            _module = module;
            _value = value;
        }

        [DataMember]
        [Description("Name of RAPID module.")]
        public string Module
        {
            get { return _module; }
            set { _module = value; }
        }

        [Description("Name of the RAPID variable.")]
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        [Description("Value of RAPID variable.")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// Rapid data subscription request 
    /// </summary>
    [Description("A RAPID variable subscription request.")]
    [DataContract]
    public class RapidDataSubscriptionRequest : Microsoft.Dss.ServiceModel.Dssp.SubscribeRequestType
    {
        /// <summary>
        /// No constructor sets this array, so it stays null until it is assigned.
        /// </summary>
        private RapidDataNameRef[] _names;

        /// <summary>
        /// References to RAPID data instances to subscribe to.
        /// </summary>
        [Description("The RAPID variable instances to subscribe to.")]
        [DataMember]
        public RapidDataNameRef[] Names
        {
            get { return _names; }
            set { _names = value; }
        }
    }

    /// <summary>
    /// A list of RAPID data.
    /// </summary>
    [DataContract]
    [Description("A list of RAPID variables.")]
    public class RapidList
    {
        private string _module;
        private string[] _items;

        public RapidList()
            : this(string.Empty, new string[0])
        {
        }

        /// <summary>
        /// The array is stored as given, not copied. The parameterless constructor supplies an
        /// empty array rather than null.
        /// </summary>
        public RapidList(string module, string[] items)
        {
            _module = module;
            _items = items;
        }

        /// <summary>
        /// Holds only variable names. ListRapidData fills it in the order the module's symbol
        /// search returns them.
        /// </summary>
        [DataMember]
        [Description("List of names of RAPID variables.")]
        public string[] Items
        {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// The RAPID module.
        /// </summary>
        [Description("The RAPID module.")]
        [DataMember]
        public string Module
        {
            get { return _module; }
            set { _module = value; }
        }
    }

    /// <summary>
    /// Reference to a RAPID module.
    /// </summary>
    [Description("A reference to a RAPID module.")]
    [DataContract]
    public class RapidModuleNameRef
    {
        private string _name;

        public RapidModuleNameRef()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// Used as the body of ListRapidData, which looks the module up by this name in the default
        /// task.
        /// </summary>
        public RapidModuleNameRef(string name)
        {
            _name = name;
        }

        /// <summary>Name of RAPID module</summary>
        [Description("The name of the RAPID module.")]
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
