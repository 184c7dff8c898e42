using System;
using System.Collections.Generic;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    /// <summary>
    /// The definition set for a method input parameter.
    /// </summary>
    public class MethodParameterDefinition
    {
        /// <summary>
        /// Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The unique name of the method parameter.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// The data type of the input parameter.
        /// </summary>
        public MethodParameterType Type { get; set; }

        /// <summary>
        /// The unit of the value of the parameter.
        /// </summary>
        public MethodParameterUnit Unit { get; set; }

        /// <summary>
        /// Display label
        /// </summary>
        public Dictionary<string, string> Label { get; set; }
        /// <summary>
        /// The detailed description of the input parameter.
        /// </summary>
        public Dictionary<string, string> Description { get; set; }
        /// <summary>
        /// Help text for the display of the input parameter in the Q00 GUI.
        /// </summary>
        public Dictionary<string, string> Help { get; set; }

        /// <summary>
        /// The list items for a parameter or list type method input parameters.
        /// </summary>
        public List<MethodParameterListItem> ListItems { get; set; }
        /// <summary>
        /// The sort number to enforce the correct order in the Q00 GUI where parameters are displayed.
        /// </summary>
        public int Sort { get; set; }
        /// <summary>
        /// Controls wherther the parameter is a required field.
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// The default value for the method input parameter. Optional.
        /// Note: Either the DefaultValue or ListValue should be set. Both are optional.
        /// </summary>
        public object DefaultValue { get; set; }

        /// <summary>
        /// The minimum numerical value for a method input parameter.
        /// Optional, but must be set for Number type method input parameters.
        /// </summary>
        public decimal? MinNumericValue { get; set; }

        /// <summary>
        /// The maximum numerical value for a method input parameter.
        /// Optional, but must be set for Number type method input parameters.
        /// </summary>
        public decimal? MaxNumericValue { get; set; }

        /// <summary>
        /// Increment or step size for numeric input parameters.
        /// </summary>
        public decimal? NumericSteps { get; set; }

        /// <summary>
        /// Decimal places to be displayed for a numeric input parameter.
        /// </summary>
        public int? NumericDecimalPlaces { get; set; }
    }

    /// <summary>
    /// The definition of a method input parameter list item.
    /// </summary>
    public class MethodParameterListItem
    {
        /// <summary>
        /// The unique, internal list key of the list item.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// The sort number to enfore the randed order of the item in the Q00 GUI where the parameter list is displayed.
        /// </summary>
        public int Sort { get; set; }
        /// <summary>
        /// The display label of the list item. Depending on the UI language set, a item Label matching the specified locale will be used by Q00.
        /// </summary>
        public Dictionary<string, string> Label { get; set; }
    }
}
