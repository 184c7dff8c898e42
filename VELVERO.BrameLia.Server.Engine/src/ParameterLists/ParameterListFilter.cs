/*
 * Serializable filter holding a field name, candidate values and an operator; the constructor sets
 * Equals as the operator and leaves Values null.
 */
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.ParameterLists
{
    [Serializable]
    public class ParameterListFilter
    {
        public ParameterListFilter()
        {
            Operator = Operator.Equals;
        }

        public string FieldName { get; set; }

        public List<object> Values { get; set; }

        public Operator Operator { get; set; }
    }
}
