/*
 * Turns one YAML activity mapping into an ArtifactInstallerActivity whose Inputs hold the artifact
 * definition to install. FromYamlAsync first reads the activity type and an optional display name.
 * It then requires an inputs mapping with artifactType and globalId, adds the common Name, Code
 * and Description entries, and runs the block for the parsed ArtifactType to read that type's own
 * keys, ending with conflictResolution for every type. Keys are matched ignoring case and copied
 * into Inputs under PascalCase names, as strings, parsed numbers, booleans, enums, string lists or
 * nested dictionaries. A missing required key stops parsing with an Exception naming it, while
 * optional keys are skipped or given defaults; isYamlNull turns dynamic probe fields written as
 * YAML null literals into null.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using VELVERO.BrameLia.Pipes;
    using VELVERO.BrameLia.Server.Domain;
    using YamlDotNet.RepresentationModel;

    public partial class ArtifactInstallerActivity : Activity
    {
        /// <summary>
        /// Parses synchronously and wraps the finished activity in a completed task. Because the
        /// method is not async, every validation exception is thrown directly from the call rather
        /// than stored in the returned task. Every key of the given mapping, and of each nested
        /// mapping read below, must be a scalar node, because each lookup casts keys to
        /// YamlScalarNode and a non-scalar key throws InvalidCastException.
        /// </summary>
        public static Task<Activity> FromYamlAsync(YamlMappingNode yamlActivity)
        {
            // When no key matches, FirstOrDefault yields a default KeyValuePair whose Key is null,
            // and that is what the null-Key checks throughout this method test. Matching ignores
            // case, so 'Activity' or 'ACTIVITY' are accepted; if several keys differ only in case,
            // the first in the mapping's order wins.
            var typeKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("activity", StringComparison.InvariantCultureIgnoreCase));

            if (typeKv.Key == null)
            {
                throw new Exception("The activity needs a type-descriptor (e.g. - activity: ActivityType)");
            }

            // The activity type value becomes Name and is also the fallback display name below.
            var name = typeKv.Value.ToString();

            var displayNameKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
            // Example: 'activity: ActivityType' with no displayName key gives both Name and
            // DisplayName 'ActivityType'.
            var displayName = displayNameKv.Key == null ? name : displayNameKv.Value.ToString();

            var result = new ArtifactInstallerActivity
            {
                Name = name,
                DisplayName = displayName,
            };

            // The inputs value is cast to YamlMappingNode, so an inputs key whose value is a
            // scalar or a sequence throws InvalidCastException instead of reaching the 'No inputs
            // defined!' check, which only covers a missing key.
            var yamlInputs = yamlActivity.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("inputs", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlMappingNode) kv.Value).FirstOrDefault();

            if (yamlInputs == null)
            {
                throw new Exception("No inputs defined!");
            }

            // artifactType decides which of the type-specific blocks below run. Each block tests a
            // different ArtifactType member, so keys such as Type or ControlScript, which two
            // blocks both add, are never added twice for one activity.
            var artifactTypeKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("artifactType", StringComparison.InvariantCultureIgnoreCase));

            if (artifactTypeKv.Key == null)
            {
                throw new Exception("No artifactType defined!");
            }

            // This TryParse overload compares names case-sensitively, so 'snippet' fails where
            // 'Snippet' passes, unlike conflictResolution at the end, which ignores case. A
            // numeric string such as '2' also parses, even when no member has that value.
            if (!Enum.TryParse(artifactTypeKv.Value.ToString(), out ArtifactType inputArtifactType))
            {
                throw new Exception($"The artifactType '{artifactTypeKv.Value}' is unknown!");
            }

            // Inputs entries use PascalCase keys whatever casing the YAML used, so consumers read
            // 'ArtifactType', 'GlobalId' and so on.
            result.Inputs.Add("ArtifactType", inputArtifactType);

            // globalId is required for every artifact type and is stored as the node's string form
            // without further checks.
            var globalIdKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("globalId", StringComparison.InvariantCultureIgnoreCase));

            if (globalIdKv.Key == null)
            {
                throw new Exception("No globalId defined!");
            }
            result.Inputs.Add("GlobalId", globalIdKv.Value.ToString());

            // Name and Code are only added when present, so consumers must not assume those keys
            // exist. Description, by contrast, is always added and falls back to an empty string.
            var nameKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("name", StringComparison.InvariantCultureIgnoreCase));
            if (nameKv.Key != null)
            {
                result.Inputs.Add("Name", nameKv.Value.ToString());
            }

            var codeKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("code", StringComparison.InvariantCultureIgnoreCase));
            if (codeKv.Key != null)
            {
                result.Inputs.Add("Code", codeKv.Value.ToString());
            }

            var descriptionKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("description", StringComparison.InvariantCultureIgnoreCase));
            if (descriptionKv.Key == null)
            {
                result.Inputs.Add("Description", string.Empty);
            }
            else
            {
                result.Inputs.Add("Description", descriptionKv.Value.ToString());
            }

            // Snippet or Script
            if (inputArtifactType == ArtifactType.ScriptMethod || inputArtifactType == ArtifactType.Snippet)
            {
                // Both ScriptMethod and Snippet require a body. Imports is optional but, when
                // given, must be a sequence of scalars: the value is cast to YamlSequenceNode and
                // each item to YamlScalarNode, and either cast throws InvalidCastException
                // otherwise.
                var bodyKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("body", StringComparison.InvariantCultureIgnoreCase));

                if (bodyKv.Key == null)
                {
                    throw new Exception("No body defined!");
                }

                result.Inputs.Add("Body", bodyKv.Value.ToString());

                var importsKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("imports", StringComparison.InvariantCultureIgnoreCase));

                if (importsKv.Key != null)
                {
                    var imports = new List<string>();

                    foreach (var node in (YamlSequenceNode) importsKv.Value)
                    {
                        var yamlScalarNode = (YamlScalarNode) node;
                        imports.Add(yamlScalarNode.Value);
                    }

                    // Stored as a List<string> of the item values; a rule's imports further down
                    // is kept as one string instead.
                    result.Inputs.Add("Imports", imports);
                }

                if (inputArtifactType == ArtifactType.Snippet)
                {
                    // Only Snippet needs a category id. int.Parse throws FormatException for text
                    // such as 'abc' and OverflowException for numbers beyond the Int32 range.
                    var snippetCategoryIdKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("snippetCategoryId", StringComparison.InvariantCultureIgnoreCase));

                    if (snippetCategoryIdKv.Key == null)
                    {
                        throw new Exception("No snippetCategoryId defined!");
                    }

                    result.Inputs.Add("SnippetCategoryId", int.Parse(snippetCategoryIdKv.Value.ToString()));
                }
            }

            // Datasource
            if (inputArtifactType == ArtifactType.Datasource)
            {
                // Datasource requires type and dialectId, while connectionString is optional.
                var typeKv2 = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("type", StringComparison.InvariantCultureIgnoreCase));

                if (typeKv2.Key == null)
                {
                    throw new Exception("No type defined!");
                }

                result.Inputs.Add("Type", typeKv2.Value.ToString());

                var connectionStringKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("connectionString", StringComparison.InvariantCultureIgnoreCase));
                // When connectionString is absent, the default pair has a null Value, so the
                // null-conditional call yields null and ConnectionString is added as null instead
                // of throwing.
                result.Inputs.Add("ConnectionString", connectionStringKv.Value?.ToString());

                var dialectIdKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("dialectId", StringComparison.InvariantCultureIgnoreCase));

                if (dialectIdKv.Key == null)
                {
                    throw new Exception("No dialectId defined!");
                }

                // DialectId is parsed to int, so a non-numeric dialectId throws FormatException.
                result.Inputs.Add("DialectId", int.Parse(dialectIdKv.Value.ToString()));

                // Datasource - Properties
                var dictProperties = new Dictionary<string, Tuple<object, bool>>();
                // properties must be a sequence; each entry needs property, type and value keys,
                // and a single incomplete entry aborts the whole activity.
                var yamlProperties = yamlInputs.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("properties", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlSequenceNode) kv.Value).FirstOrDefault();

                if (yamlProperties != null)
                {
                    foreach (var node in yamlProperties.Children)
                    {
                        // Each sequence item is cast to YamlMappingNode, so a plain scalar item
                        // such as '- foo' throws InvalidCastException.
                        var yamlProperty = (YamlMappingNode) node;
                        var propertyNameKv = yamlProperty.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("property", StringComparison.InvariantCultureIgnoreCase));

                        if (propertyNameKv.Key == null)
                        {
                            throw new Exception("The property needs a name (e.g. - property: MyPropertyName)");
                        }

                        var propertyName = propertyNameKv.Value.ToString();

                        var propertyTypeKv = yamlProperty.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("type", StringComparison.InvariantCultureIgnoreCase));

                        if (propertyTypeKv.Key == null)
                        {
                            throw new Exception("No property type defined!");
                        }

                        var propertyType = propertyTypeKv.Value.ToString();

                        var propertyValueKv = yamlProperty.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("value", StringComparison.InvariantCultureIgnoreCase));

                        if (propertyValueKv.Key == null)
                        {
                            throw new Exception("No property value defined!");
                        }

                        // The raw value node and the declared type text are passed to
                        // convertYamlToTypedObject, and its result is what gets stored for the
                        // property.
                        var propertyValueObject = convertYamlToTypedObject(propertyValueKv.Value, propertyType);

                        // Every property is stored with false as the tuple's second item.
                        // Dictionary.Add throws ArgumentException when two entries share a name;
                        // names that differ only in case are kept apart, since the dictionary uses
                        // the default case-sensitive comparer.
                        dictProperties.Add(propertyName, new Tuple<object, bool>(propertyValueObject, false));
                    }
                }

                // Properties is added even when the YAML has no properties key, as an empty
                // dictionary.
                result.Inputs.Add("Properties", dictProperties);
            }

            //InstanceParameter
            if (inputArtifactType == ArtifactType.InstanceParameter)
            {
                // InstanceParameter requires instance, type and value, and isEncrypted defaults to
                // false. Value is kept as its string form, unlike datasource property values,
                // which go through convertYamlToTypedObject.
                var instanceKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("instance", StringComparison.InvariantCultureIgnoreCase));

                if (instanceKv.Key == null)
                {
                    throw new Exception("No instance defined!");
                }

                result.Inputs.Add("Instance", instanceKv.Value.ToString());

                var isEncryptedKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("isEncrypted", StringComparison.InvariantCultureIgnoreCase));
                if (isEncryptedKv.Key == null)
                {
                    result.Inputs.Add("IsEncrypted", false);
                }
                else
                {
                    // bool.Parse accepts 'true' or 'false' in any case and with surrounding
                    // whitespace; 'yes' or '1' throw FormatException.
                    result.Inputs.Add("IsEncrypted", bool.Parse(isEncryptedKv.Value.ToString()));
                }

                
                var typeKv3 = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("type", StringComparison.InvariantCultureIgnoreCase));

                if (typeKv3.Key == null)
                {
                    throw new Exception("No type defined!");
                }

                result.Inputs.Add("Type", typeKv3.Value.ToString());

                var valueKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("value", StringComparison.InvariantCultureIgnoreCase));

                if (valueKv.Key == null)
                {
                    throw new Exception("No value defined!");
                }

                result.Inputs.Add("Value", valueKv.Value.ToString());
            }

            if (inputArtifactType == ArtifactType.Test)
            {
                // A Test artifact needs method and controlScript. isTemplate, status,
                // documentationUrl, tags, suites, probes and rules are optional and get the
                // defaults set below.
                var isTemplateKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("isTemplate", StringComparison.InvariantCultureIgnoreCase));
                if (isTemplateKv.Key == null)
                {
                    result.Inputs.Add("IsTemplate", false);
                }
                else
                {
                    result.Inputs.Add("IsTemplate", bool.Parse(isTemplateKv.Value.ToString()));
                }

                var methodKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("method", StringComparison.InvariantCultureIgnoreCase));

                if (methodKv.Key == null)
                {
                    throw new Exception("No method defined!");
                }

                result.Inputs.Add("Method", methodKv.Value.ToString());

                var statusKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("status", StringComparison.InvariantCultureIgnoreCase));
                if (statusKv.Key != null)
                {
                    // Enum.Parse is called with ignoreCase true, so 'development' matches; an
                    // unknown name throws ArgumentException. Without a status key the test is
                    // marked Development.
                    var status = (TestStatus) Enum.Parse(typeof(TestStatus), statusKv.Value.ToString(), true);
                    result.Inputs.Add("Status", status);
                }
                else
                {
                    result.Inputs.Add("Status", TestStatus.Development);
                }

                var docUrlKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("documentationUrl", StringComparison.InvariantCultureIgnoreCase));
                if (docUrlKv.Key != null)
                {
                    result.Inputs.Add("DocumentationUrl", docUrlKv.Value.ToString());
                }
                else
                {
                    // DocumentationUrl is always present in Inputs, null when not given, whereas
                    // Tags and Suites below are only added when their keys exist.
                    result.Inputs.Add("DocumentationUrl", null);
                }

                var csKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("controlScript", StringComparison.InvariantCultureIgnoreCase));

                if (csKv.Key == null)
                {
                    throw new Exception("No controlScript defined!");
                }

                result.Inputs.Add("ControlScript", csKv.Value.ToString());

                var tagsKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("tags", StringComparison.InvariantCultureIgnoreCase));
                if (tagsKv.Key != null)
                {
                    var tags = new List<string>();

                    // A tags value that is not a sequence, for example a single scalar, is skipped
                    // and an empty list is stored. suites has no such check and throws
                    // InvalidCastException in that case.
                    if (tagsKv.Value is YamlSequenceNode)
                    {
                        foreach (var node in (YamlSequenceNode) tagsKv.Value)
                        {
                            var yamlScalarNode = (YamlScalarNode) node;
                            tags.Add(yamlScalarNode.Value);
                        }
                    }

                    result.Inputs.Add("Tags", tags);
                }

                var suitesKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("suites", StringComparison.InvariantCultureIgnoreCase));
                if (suitesKv.Key != null)
                {
                    var suites = new List<string>();

                    foreach (var node in (YamlSequenceNode) suitesKv.Value)
                    {
                        var yamlScalarNode = (YamlScalarNode) node;
                        suites.Add(yamlScalarNode.Value);
                    }

                    result.Inputs.Add("Suites", suites);
                }

                // Each probe becomes its own dictionary, and Probes is added even when empty.
                // Every probe needs probe, stored as GlobalId, and type; name and description
                // default to empty strings.
                var dictProbes = new List<Dictionary<string, object>>();
                var yamlProbes = yamlInputs.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("probes", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlSequenceNode) kv.Value).FirstOrDefault();

                if (yamlProbes != null)
                {
                    foreach (var node in yamlProbes.Children)
                    {
                        // A probe item that is not a mapping throws InvalidCastException here.
                        var yamlProbe = (YamlMappingNode) node;

                        var dictProbe = new Dictionary<string, object>();

                        // globalId
                        var probeNameKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("probe", StringComparison.InvariantCultureIgnoreCase));
                        if (probeNameKv.Key == null)
                        {
                            throw new Exception("No probe globalId defined!");
                        }
                        dictProbe.Add("GlobalId", probeNameKv.Value.ToString());

                        //Name
                        var nameProbeKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("name", StringComparison.InvariantCultureIgnoreCase));
                        if (nameProbeKv.Key == null)
                        {
                            dictProbe.Add("Name", string.Empty);
                        }
                        else
                        {
                            dictProbe.Add("Name", nameProbeKv.Value.ToString());
                        }

                        // type
                        var typeProbeKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("type", StringComparison.InvariantCultureIgnoreCase));
                        if (typeProbeKv.Key == null)
                        {
                            throw new Exception("No probe type defined!");
                        }
                        // The type is lower-cased before it is stored and compared, so 'Static'
                        // and 'DYNAMIC' select the branches below. A type other than static or
                        // dynamic keeps only the common fields and raises no error.
                        var typeProbe = typeProbeKv.Value.ToString().ToLower();
                        dictProbe.Add("Type", typeProbe);

                        //description
                        var descProbeKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("description", StringComparison.InvariantCultureIgnoreCase));
                        if (descProbeKv.Key == null)
                        {
                            dictProbe.Add("Description", string.Empty);
                        }
                        else
                        {
                            dictProbe.Add("Description", descProbeKv.Value.ToString());
                        }

                        //Static Probe
                        if (typeProbe == "static")
                        {
                            // staticType is also lower-cased and then passed with the raw
                            // staticValue node to convertYamlToTypedObject, the same call used for
                            // datasource properties.
                            var staticTypeKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("staticType", StringComparison.InvariantCultureIgnoreCase));
                            if (staticTypeKv.Key == null)
                            {
                                throw new Exception("No staticType of static probe defined!");
                            }
                            var staticType = staticTypeKv.Value.ToString().ToLower();
                            dictProbe.Add("StaticType", staticType);

                            var staticValueKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("staticValue", StringComparison.InvariantCultureIgnoreCase));
                            if (staticValueKv.Key == null)
                            {
                                throw new Exception("No staticValue of static probe defined!");
                            }
                            var staticValueObject = convertYamlToTypedObject(staticValueKv.Value, staticType);
                            dictProbe.Add("StaticValue", staticValueObject);
                        }
                        else if (typeProbe == "dynamic")
                        {
                            // A dynamic probe requires datasource, query and extraction;
                            // queryTimeout and the keys after extraction are optional.
                            var datasourceKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("datasource", StringComparison.InvariantCultureIgnoreCase));
                            if (datasourceKv.Key == null)
                            {
                                throw new Exception("No datasource of dynamic probe defined!");
                            }
                            var datasource = datasourceKv.Value.ToString();
                            dictProbe.Add("Datasource", datasource);

                            var queryKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("query", StringComparison.InvariantCultureIgnoreCase));
                            if (queryKv.Key == null)
                            {
                                throw new Exception("No query of dynamic probe defined!");
                            }
                            var query = queryKv.Value.ToString();
                            dictProbe.Add("Query", query);

                            // optional // Default 3600
                            var queryTimeoutKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("queryTimeout", StringComparison.InvariantCultureIgnoreCase));
                            // A missing queryTimeout becomes 3600; a given value must parse as
                            // int, otherwise int.Parse throws FormatException.
                            if (queryTimeoutKv.Key == null)
                            {
                                dictProbe.Add("QueryTimeout", 3600);
                            }
                            else
                            {
                                dictProbe.Add("QueryTimeout", int.Parse(queryTimeoutKv.Value.ToString()));
                            }

                            // Extraction is stored with its original casing but compared
                            // lower-cased just below, so 'Function' still triggers the function
                            // requirement.
                            var extractionKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("extraction", StringComparison.InvariantCultureIgnoreCase));
                            if (extractionKv.Key == null)
                            {
                                throw new Exception("No extraction of dynamic probe defined!");
                            }
                            var extraction = extractionKv.Value.ToString();
                            dictProbe.Add("Extraction", extraction);

                            // Looked up once before the check because the same pair serves both
                            // the requirement test and the stored value.
                            var functionKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("function", StringComparison.InvariantCultureIgnoreCase));
                            if (extraction.ToLower() == "function")
                            {
                                // The || short-circuits, so Value is only read when the key
                                // exists. With 'extraction: function', both a missing key and a
                                // null literal such as 'function: ~' throw.
                                if (functionKv.Key == null || isYamlNull(functionKv.Value.ToString()))
                                {
                                    throw new Exception("No function of dynamic probe when extraction=function defined!");
                                }
                            }
                            // For other extraction values the function is optional: a missing key
                            // gives null through the null-conditional call, and a YAML null
                            // literal is turned into null, so Function is always present, possibly
                            // null.
                            var function = functionKv.Value?.ToString();
                            if (isYamlNull(function))
                            {
                                function = null;
                            }
                            dictProbe.Add("Function", function);

                            // Column, IdentityColumn and Filter follow the same optional pattern:
                            // always added, null when missing or written as a null literal,
                            // otherwise the node's string form.
                            var columnKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("column", StringComparison.InvariantCultureIgnoreCase));
                            var column = columnKv.Value?.ToString();
                            if (isYamlNull(column))
                            {
                                column = null;
                            }
                            dictProbe.Add("Column", column);

                            var identityColumnKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("identityColumn", StringComparison.InvariantCultureIgnoreCase));
                            var identityColumn = identityColumnKv.Value?.ToString();
                            if (isYamlNull(identityColumn))
                            {
                                identityColumn = null;
                            }
                            dictProbe.Add("IdentityColumn", identityColumn);

                            var filterKv = yamlProbe.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("filter", StringComparison.InvariantCultureIgnoreCase));
                            var filter = filterKv.Value?.ToString();
                            if (isYamlNull(filter))
                            {
                                filter = null;
                            }
                            dictProbe.Add("Filter", filter);
                        }

                        dictProbes.Add(dictProbe);
                    }
                }

                result.Inputs.Add("Probes", dictProbes);

                var dictRules = new List<Dictionary<string, object>>();
                // rules must be a sequence of mappings. Each rule requires rule, stored as
                // GlobalId, plus name, probe and script; description, imports and the pre and post
                // scripts default to empty strings.
                var yamlRules = yamlInputs.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("rules", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlSequenceNode) kv.Value).FirstOrDefault();

                if (yamlRules != null)
                {
                    foreach (var node in yamlRules.Children)
                    {
                        // A rule item that is not a mapping throws InvalidCastException here.
                        var yamlRule = (YamlMappingNode) node;
                        var dictRule = new Dictionary<string, object>();

                        var ruleNameKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("rule", StringComparison.InvariantCultureIgnoreCase));
                        if (ruleNameKv.Key == null)
                        {
                            throw new Exception("No rule globalId defined!");
                        }
                        dictRule.Add("GlobalId", ruleNameKv.Value.ToString());

                        var nameKv1 = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("name", StringComparison.InvariantCultureIgnoreCase));
                        if (nameKv1.Key == null)
                        {
                            // Unlike a probe, whose name defaults to an empty string, a rule
                            // without a name is rejected.
                            throw new Exception("No rule name defined!");
                        }
                        dictRule.Add("Name", nameKv1.Value.ToString());

                        var descKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("description", StringComparison.InvariantCultureIgnoreCase));
                        if (descKv.Key == null)
                        {
                            dictRule.Add("Description", string.Empty);
                        }
                        else
                        {
                            dictRule.Add("Description", descKv.Value.ToString());
                        }

                        // The probe reference is stored as written; nothing here checks it against
                        // the GlobalIds collected in Probes.
                        var probeKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("probe", StringComparison.InvariantCultureIgnoreCase));
                        if (probeKv.Key == null)
                        {
                            throw new Exception("No rule probe defined!");
                        }
                        dictRule.Add("Probe", probeKv.Value.ToString());

                        var activeKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("active", StringComparison.InvariantCultureIgnoreCase));
                        if (activeKv.Key == null)
                        {
                            dictRule.Add("Active", true);
                        }
                        else
                        {
                            // Convert.ToBoolean on a string follows bool.Parse rules, so only true
                            // or false in any case pass and any other text throws FormatException.
                            // A rule without an active key is active.
                            dictRule.Add("Active", Convert.ToBoolean(activeKv.Value.ToString()));
                        }

                        var importsKv1 = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("imports", StringComparison.InvariantCultureIgnoreCase));
                        if (importsKv1.Key == null)
                        {
                            // Unlike the artifact-level Imports list, a rule's imports is kept as
                            // a single string, the node's string form.
                            dictRule.Add("Imports", string.Empty);
                        }
                        else
                        {
                            var imports = importsKv1.Value.ToString();
                            dictRule.Add("Imports", imports);
                        }

                        var preExecuteScriptKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("preExecuteScript", StringComparison.InvariantCultureIgnoreCase));
                        if (preExecuteScriptKv.Key == null)
                        {
                            dictRule.Add("PreExecuteScript", string.Empty);
                        }
                        else
                        {
                            var prescript = preExecuteScriptKv.Value.ToString();
                            dictRule.Add("PreExecuteScript", prescript);
                        }

                        var ruleScriptKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("script", StringComparison.InvariantCultureIgnoreCase));
                        if (ruleScriptKv.Key == null)
                        {
                            throw new Exception("No rule script defined!");
                        }
                        // script is the one required script of a rule; the pre and post scripts
                        // around it default to empty strings.
                        var script = ruleScriptKv.Value.ToString();
                        dictRule.Add("Script", script);

                        var postExecuteScriptKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("postExecuteScript", StringComparison.InvariantCultureIgnoreCase));
                        if (postExecuteScriptKv.Key == null)
                        {
                            dictRule.Add("PostExecuteScript", string.Empty);
                        }
                        else
                        {
                            var postscript = postExecuteScriptKv.Value.ToString();
                            dictRule.Add("PostExecuteScript", postscript);
                        }

                        var faultToleranceKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("faultTolerance", StringComparison.InvariantCultureIgnoreCase));
                        if (faultToleranceKv.Key == null)
                        {
                            // FaultTolerance is a decimal, 0 when absent. Convert.ToDecimal parses
                            // with the current culture, so a value like '0.5' is read according to
                            // that culture's decimal separator.
                            dictRule.Add("FaultTolerance", 0m);
                        }
                        else
                        {
                            dictRule.Add("FaultTolerance", Convert.ToDecimal(faultToleranceKv.Value.ToString()));
                        }

                        var faultToleranceTypeKv = yamlRule.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("faultToleranceType", StringComparison.InvariantCultureIgnoreCase));
                        if (faultToleranceTypeKv.Key == null)
                        {
                            // FaultToleranceType defaults to 'AbsoluteRows' and is stored as text
                            // without being checked against any list of allowed values.
                            dictRule.Add("FaultToleranceType", "AbsoluteRows");
                        }
                        else
                        {
                            dictRule.Add("FaultToleranceType", faultToleranceTypeKv.Value.ToString());
                        }

                        dictRules.Add(dictRule);
                    }
                }

                result.Inputs.Add("Rules", dictRules);
            }

            // Suite
            if (inputArtifactType == ArtifactType.Suite)
            {
                // A Suite needs only a controlScript besides the common keys.
                var csKv1 = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("controlScript", StringComparison.InvariantCultureIgnoreCase));

                if (csKv1.Key == null)
                {
                    throw new Exception("No controlScript defined!");
                }

                result.Inputs.Add("ControlScript", csKv1.Value.ToString());
            }

            // ParameterList
            if (inputArtifactType == ArtifactType.ParameterList)
            {
                // ParameterList reads a sequence of field mappings into Fields, which is always
                // added, empty when no fields key exists. Each field needs field, stored as Name,
                // and dataType; description defaults to empty, and allowedValues, when present,
                // must be a sequence of scalars.
                var dictFields = new List<Dictionary<string, object>>();
                var yamlFields = yamlInputs.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("fields", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlSequenceNode) kv.Value).FirstOrDefault();

                if (yamlFields != null)
                {
                    foreach (var node in yamlFields.Children)
                    {
                        // A field item that is not a mapping throws InvalidCastException here.
                        var yamlField = (YamlMappingNode) node;
                        var dictField = new Dictionary<string, object>();

                        var fieldNameKv = yamlField.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("field", StringComparison.InvariantCultureIgnoreCase));
                        if (fieldNameKv.Key == null)
                        {
                            throw new Exception("No field name defined!");
                        }
                        dictField.Add("Name", fieldNameKv.Value.ToString());

                        var descKv = yamlField.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("description", StringComparison.InvariantCultureIgnoreCase));
                        if (descKv.Key == null)
                        {
                            dictField.Add("Description", string.Empty);
                        }
                        else
                        {
                            dictField.Add("Description", descKv.Value.ToString());
                        }

                        var dataTypeKv = yamlField.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("dataType", StringComparison.InvariantCultureIgnoreCase));
                        if (dataTypeKv.Key == null)
                        {
                            throw new Exception("No field dataType defined!");
                        }
                        dictField.Add("DataType", dataTypeKv.Value.ToString());

                        var allowedValuesKv = yamlField.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("allowedValues", StringComparison.InvariantCultureIgnoreCase));

                        if (allowedValuesKv.Key != null)
                        {
                            var allowedValues = new List<string>();

                            foreach (var node2 in (YamlSequenceNode) allowedValuesKv.Value)
                            {
                                var yamlScalar = (YamlScalarNode) node2;
                                allowedValues.Add(yamlScalar.Value);
                            }

                            dictField.Add("AllowedValues", allowedValues);
                        }

                        dictFields.Add(dictField);
                    }
                }

                result.Inputs.Add("Fields", dictFields);

                // primaryKey, when given, must be a sequence of scalars and is stored as a list;
                // its entries are not matched against the field names.
                var primaryKeyKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("primaryKey", StringComparison.InvariantCultureIgnoreCase));
                if (primaryKeyKv.Key != null)
                {
                    var primaryKey = new List<string>();

                    foreach (var node in (YamlSequenceNode) primaryKeyKv.Value)
                    {
                        var yamlScalar = (YamlScalarNode) node;
                        primaryKey.Add(yamlScalar.Value);
                    }

                    result.Inputs.Add("PrimaryKey", primaryKey);
                }

                var itemsKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("items", StringComparison.InvariantCultureIgnoreCase));

                if (itemsKv.Key != null)
                {
                    // Items is stored as the node's string form, whatever kind of node it is, and
                    // is omitted when the key is missing.
                    result.Inputs.Add("Items", itemsKv.Value.ToString());
                }
            }

            // conflictResolution applies to every artifact type, and a missing key means Fail.
            // Like artifactType, an unknown name raises a custom 'is unknown' message, but here
            // the name is matched ignoring case, so 'overwrite' and 'Overwrite' both parse if such
            // a member exists.
            var conflictResolutionKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("conflictResolution", StringComparison.InvariantCultureIgnoreCase));
            if (conflictResolutionKv.Key == null)
            {
                result.Inputs.Add("ConflictResolution", ConflictResolution.Fail);
            }
            else
            {
                if (!Enum.TryParse(conflictResolutionKv.Value.ToString(), true, out ConflictResolution conflictResolution))
                {
                    throw new Exception($"The conflictResolution '{conflictResolutionKv.Value}' is unknown!");
                }
                result.Inputs.Add("ConflictResolution", conflictResolution);
            }

            // The cast to Activity makes the result fit the Task<Activity> return type, since
            // Task<T> is not covariant.
            return Task.FromResult((Activity) result);
        }

        /// <summary>
        /// Returns true for a null reference or for the YAML null spellings '~', 'null' and
        /// '!!null' after lower-casing and trimming. Example: '  NULL ' gives 'null' and so true,
        /// while 'none' gives false and is kept as text by the callers.
        /// </summary>
        private static bool isYamlNull(string value)
        {
            if (value == null)
            {
                return true;
            }

            var trimmedLowerValue = value.ToLower().Trim();
            if (trimmedLowerValue == "~" || trimmedLowerValue == "null" || trimmedLowerValue == "!!null")
            {
                return true;
            }

            return false;
        }
    }
}
