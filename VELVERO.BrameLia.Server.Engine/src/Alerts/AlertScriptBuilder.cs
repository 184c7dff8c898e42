/*
 * Turns the JSON graph of an alert trigger into the text of a C# boolean expression. Each rule
 * maps its field, comparator and value through the fixed lookup tables to text such as "Field ==
 * Value". Groups whose rules all lack a value are dropped. The remaining rule texts are joined by
 * the group and graph operators, and a group is flattened into the outer list when it has one rule
 * or shares the graph's operator. Unknown ids raise an exception naming the id, and a graph with
 * no usable rule yields the literal "false".
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts.Graph;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// Builds the script of an alert trigger from its graph, a C# boolean expression over the
    /// <see cref="Globals.AlertScriptGlobals"/>.
    /// </summary>
    /// <remarks>
    /// The graph looks like <c>{ operator: 'AND', groups: [ { operator: 'OR', rules: [ { field: 'EVENTSCOPE', comparator: 'EQ', value: 'SUITE' } ] } ] }</c>.
    /// Rules without a value are left out.
    /// </remarks>
    public class AlertScriptBuilder
    {
        private const string FieldTypeOption = "OPTION";
        private const string FieldTypeInteger = "INTEGER";

        private readonly List<Operator> operators = new List<Operator>
        {
            new Operator { Id = "AND", Expression = "&&" },
            new Operator { Id = "OR", Expression = "||" }
        };

        private readonly List<Comparator> comparators = new List<Comparator>
        {
            new Comparator { Id = "EQ", Expression = "==" }
        };

        /// <summary>
        /// Option fields turn the rule value into an enum member expression, while integer fields
        /// take the value as a number; Expression is the member the script reads on the globals.
        /// </summary>
        private readonly List<Field> fields = new List<Field>
        {
            new Field { Id = "EVENTGROUP", Expression = "EventGroup", Type = FieldTypeOption, Options = buildOptions(typeof(EventGroups)) },
            new Field { Id = "EVENT", Expression = "Event", Type = FieldTypeOption, Options = buildOptions(typeof(Events)) },
            new Field { Id = "EVENTSCOPE", Expression = "EventScope", Type = FieldTypeOption, Options = buildOptions(typeof(EventScopes)) },
            new Field { Id = "OUTCOME", Expression = "Outcome", Type = FieldTypeOption, Options = buildOptions(typeof(Outcome)) },
            new Field { Id = "SUITE", Expression = "SuiteId", Type = FieldTypeInteger },
            new Field { Id = "TEST", Expression = "TestId", Type = FieldTypeInteger }
        };

        public string BuildTriggerScriptBasedOnGraph(AlertTrigger trigger)
        {
            var graph = JObject.Parse(trigger.Graph);
            // A missing groups or rules array counts as empty and non-object entries are skipped;
            // rules with a null or empty value are dropped before building, so they never reach
            // the unknown-value check.
            var groups = (graph["groups"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(group => (Group: group, RuleExpressions: (group["rules"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .Where(rule => !isEmpty(rule["value"]))
                    .Select(buildRuleExpression)
                    .ToList()))
                .Where(g => g.RuleExpressions.Count > 0)
                .ToList();

            // a graph without any rule triggers nothing
            if (groups.Count == 0)
                return "false";

            var graphOperator = getOperator(graph);
            var terms = new List<string>();

            foreach (var (group, ruleExpressions) in groups)
            {
                var groupOperator = getOperator(group);

                // Example: an AND graph with an OR group of rules a and b adds "(a || b)", while
                // an AND group of a and b, or an OR group holding only a, adds "(a)" and "(b)"
                // side by side, giving "(a) && (b)".
                if (ruleExpressions.Count == 1 || groupOperator == graphOperator)
                {
                    // the rules of this group can stand beside the other terms of the graph
                    terms.AddRange(ruleExpressions.Select(r => $"({r})"));
                }
                else
                {
                    terms.Add($"({String.Join($" {groupOperator.Expression} ", ruleExpressions)})");
                }
            }

            // A single term comes back without any operator, only wrapped in its parentheses.
            return String.Join($" {graphOperator.Expression} ", terms);
        }

        private string buildRuleExpression(JObject rule)
        {
            var fieldId = (string)rule["field"];
            // A rule without a field gives a null id, which matches no entry and so hits the
            // unknown-field exception.
            var field = fields.FirstOrDefault(f => f.Id.Equals(fieldId, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new Exception($"The alert trigger graph contains the unknown field '{fieldId}'!");

            var comparatorId = (string)rule["comparator"];
            var comparator = comparators.FirstOrDefault(c => c.Id.Equals(comparatorId, StringComparison.OrdinalIgnoreCase));
            if (comparator == null)
                throw new Exception($"The alert trigger graph contains the unknown comparator '{comparatorId}'!");

            string valueExpression;
            if (field.Type == FieldTypeOption)
            {
                var optionId = (string)rule["value"];
                var option = field.Options.FirstOrDefault(o => o.Id.Equals(optionId, StringComparison.OrdinalIgnoreCase));
                if (option == null)
                    throw new Exception($"The alert trigger graph contains the unknown value '{optionId}' for the field '{field.Id}'!");

                valueExpression = option.Expression;
            }
            else
            {
                // The value is read as an int and written back as digits, so the script compares
                // the id with a plain number literal.
                valueExpression = rule["value"].Value<int>().ToString();
            }

            return $"{field.Expression} {comparator.Expression} {valueExpression}";
        }

        private Operator getOperator(JObject node)
        {
            var operatorId = (string)node["operator"];
            // The graph and every kept group are asked for an operator, so a node without one
            // throws even when it holds a single rule.
            var op = operators.FirstOrDefault(o => o.Id.Equals(operatorId, StringComparison.OrdinalIgnoreCase));
            if (op == null)
                throw new Exception($"The alert trigger graph contains the unknown operator '{operatorId}'!");

            return op;
        }

        private static bool isEmpty(JToken value)
        {
            // Only a missing value, JSON null and the empty string count as empty; 0, false and
            // whitespace strings are kept.
            return value == null || value.Type == JTokenType.Null || (value.Type == JTokenType.String && String.IsNullOrEmpty((string)value));
        }

        /// <summary>
        /// The options of a field are the values of its enum, named upper-case.
        /// </summary>
        private static List<Option> buildOptions(Type enumType)
        {
            // E.g. an enum member named Foo gets the id "FOO" and the expression "<EnumName>.Foo",
            // so graph values match ignoring case while the script keeps the member's own casing.
            return Enum.GetNames(enumType)
                .Select(name => new Option { Id = name.ToUpper(), Expression = $"{enumType.Name}.{name}" })
                .ToList();
        }
    }
}
