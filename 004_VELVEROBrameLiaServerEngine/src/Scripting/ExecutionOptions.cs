using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using VELVERO.BrameLia.Server.Engine.ParameterLists;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    [Serializable]
    public class ExecutionOptions
    {
        public Dictionary<string, object> Parameters { get; set; }

        public string Comment { get; set; }

        public Dictionary<string, ParameterListFilter> ParameterListFilters { get; set; }
    }

    public class ExecutionOptionsBuilder
    {
        private Dictionary<string, object> parameters = new Dictionary<string, object>();
        private string comment;

        private Dictionary<string, ParameterListFilter> parameterListFilters =
            new Dictionary<string, ParameterListFilter>();

        public ExecutionOptionsBuilder()
        {
        }

        public ExecutionOptionsBuilder(ExecutionOptions options)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, options);
                stream.Position = 0;
                options = (ExecutionOptions)formatter.Deserialize(stream);
            }

            parameters = options.Parameters;
            comment = options.Comment;
            parameterListFilters = options.ParameterListFilters;
        }

        public ExecutionOptionsBuilder SetParameter(string parameterName, object parameterValue)
        {
            parameters[parameterName] = parameterValue;
            return this;
        }

        public object GetParameter(string parameterName)
        {
            return parameters.ContainsKey(parameterName) ? parameters[parameterName] : null;
        }

        public ExecutionOptionsBuilder SetComment(string comment)
        {
            this.comment = comment;
            return this;
        }

        public ExecutionOptionsBuilder SetParameterListFilter(string listName, ParameterListFilter filter)
        {
            parameterListFilters[listName] = filter;
            return this;
        }

        public ExecutionOptionsBuilder SetParameterListFilter(string listName, string field, object value)
        {
            var filter = new ParameterListFilter
            {
                FieldName = field,
                Values = new List<object> {value}
            };
            SetParameterListFilter(listName, filter);
            return this;
        }

        public ExecutionOptionsBuilder SetParameterListFilterWithValues(string listName, string field,
            List<object> values)
        {
            var filter = new ParameterListFilter
            {
                FieldName = field,
                Values = values
            };
            SetParameterListFilter(listName, filter);
            return this;
        }

        public ExecutionOptions Build()
        {
            var options = new ExecutionOptions
            {
                Parameters = parameters,
                Comment = comment,
                ParameterListFilters = parameterListFilters
            };

            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, options);
                stream.Position = 0;
                options = (ExecutionOptions)formatter.Deserialize(stream);
            }

            return options;
        }
    }
}
