/*
 * Collects per-run parameters, a comment and named parameter-list filters through a fluent builder
 * and turns them into an ExecutionOptions snapshot. A builder starts either empty or from existing
 * options. Every setter returns the builder so calls can be chained. Build can be called more than
 * once, and each call yields an independent copy of the state at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Mutable state behind the fluent calls; the constructor copies incoming options before
        /// storing them here, and Build copies this state before returning it.
        /// </summary>
        private Dictionary<string, object> parameters = new Dictionary<string, object>();
        private string comment;

        private Dictionary<string, ParameterListFilter> parameterListFilters =
            new Dictionary<string, ParameterListFilter>();

        public ExecutionOptionsBuilder()
        {
        }

        public ExecutionOptionsBuilder(ExecutionOptions options)
        {
            // Copying first means later builder calls cannot change the dictionaries or filter
            // lists of the options object handed in.
            options = copy(options);

            // Null collections in the source options become empty ones, so the setters below never
            // meet a null dictionary.
            parameters = options.Parameters ?? new Dictionary<string, object>();
            comment = options.Comment;
            parameterListFilters = options.ParameterListFilters ?? new Dictionary<string, ParameterListFilter>();
        }

        public ExecutionOptionsBuilder SetParameter(string parameterName, object parameterValue)
        {
            // Indexer assignment adds or overwrites, so setting the same name twice keeps only the
            // last value.
            parameters[parameterName] = parameterValue;
            return this;
        }

        public object GetParameter(string parameterName)
        {
            // A missing name and a name stored with a null value both return null, so callers
            // cannot tell the two apart.
            return parameters.ContainsKey(parameterName) ? parameters[parameterName] : null;
        }

        public ExecutionOptionsBuilder SetComment(string comment)
        {
            this.comment = comment;
            return this;
        }

        public ExecutionOptionsBuilder SetParameterListFilter(string listName, ParameterListFilter filter)
        {
            // Only one filter per list name is kept; a later call for the same list replaces the
            // earlier filter.
            parameterListFilters[listName] = filter;
            return this;
        }

        public ExecutionOptionsBuilder SetParameterListFilter(string listName, string field, object value)
        {
            // Wraps the single value in a one-element list, e.g. field "F" with value 5 gives
            // Values [5]; Operator is left at its default.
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
            // The given list is stored as it is; Build copies it, so changes to the caller's list
            // before Build show up in the built options and changes after Build do not.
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

            // Copying the snapshot lets the builder keep being changed without affecting options
            // already returned.
            options = copy(options);

            return options;
        }

        // a copy that shares nothing the builder changes (the parameter values themselves are kept)
        private static ExecutionOptions copy(ExecutionOptions options)
        {
            return new ExecutionOptions
            {
                Parameters = options.Parameters == null ? null : new Dictionary<string, object>(options.Parameters),
                Comment = options.Comment,
                ParameterListFilters = options.ParameterListFilters?.ToDictionary(f => f.Key, f => f.Value == null ? null : new ParameterListFilter
                {
                    FieldName = f.Value.FieldName,
                    Values = f.Value.Values == null ? null : new List<object>(f.Value.Values),
                    Operator = f.Value.Operator
                })
            };
        }
    }
}
