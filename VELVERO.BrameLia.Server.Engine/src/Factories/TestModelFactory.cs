/*
 * Turns a JSON test model into a V200 TestModel on a background task. It first reads the top-level
 * application and modelVersion values, rejects anything other than application "BrameLia" with
 * version 2.0.0 or 2.8.0, then deserializes the whole document with Json.NET. Embedded type names
 * are honored, but a nested binder limits them to types in the domain model namespace or below it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace VELVERO.BrameLia.Server.Engine.Factories
{
    public class TestModelFactory
    {
        public static Task<TestModel> GetTestModelFromJsonAsync(string json)
        {
            // Exceptions thrown inside the task surface only when the caller awaits the returned
            // task.
            return Task.Factory.StartNew<TestModel>(() =>
            {
                string application;
                string modelVersion;
                try
                {
                    JObject jObject = JObject.Parse(json);
                    // A missing token makes SelectToken return null, and the resulting
                    // NullReferenceException is wrapped by the catch below, as are JSON parse
                    // errors.
                    application = jObject.SelectToken("application").Value<string>();
                    modelVersion = jObject.SelectToken("modelVersion").Value<string>();
                }
                catch (Exception ex)
                {
                    throw new Exception("An exception occured during extraction of the testmodel.", ex);
                }

                if (application != "BrameLia")
                {
                    throw new Exception("An invalid application-attribute '" + application + "' was found! Must be 'BrameLia'.");
                }

                // Both accepted versions are read with the same V200 model.
                if (modelVersion == "2.0.0" || modelVersion == "2.8.0")
                {
                    return getV200(json);
                }
                else
                {
                    throw new Exception("Invalid version-attribute '" + modelVersion + "'!");
                }
            });
        }

        /// <summary>
        /// Deserializes with camel-cased property names and ignores unknown members. With
        /// TypeNameHandling.Objects, every object's type name goes through
        /// DomainModelSerializationBinder, which decides which types may be created.
        /// </summary>
        private static VELVERO.BrameLia.Server.Domain.Model.V200.TestModel getV200(string json)
        {
            VELVERO.BrameLia.Server.Domain.Model.V200.TestModel testModel;
            try
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.NullValueHandling = NullValueHandling.Include;
                serializer.Formatting = Formatting.Indented;
                serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
                serializer.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
                serializer.SerializationBinder = new DomainModelSerializationBinder();
                serializer.TypeNameHandling = TypeNameHandling.Objects;
                serializer.MissingMemberHandling = MissingMemberHandling.Ignore;

                JsonTextReader reader = new JsonTextReader(new StringReader(json));
                testModel = serializer.Deserialize<VELVERO.BrameLia.Server.Domain.Model.V200.TestModel>(reader);
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't deserialize the JSON to a Test-Model (Version 2.0.0). See inner exception for details.", ex);
            }

            return testModel;
        }

        /// <summary>
        /// Checks each type name twice: the name must start with the allowed namespace plus a dot
        /// before anything is loaded, and the loaded type's namespace must equal or lie below it. A
        /// name such as "System.Object" is rejected by the first check without being resolved.
        /// </summary>
        private class DomainModelSerializationBinder : DefaultSerializationBinder
        {
            private const string AllowedNamespace = "VELVERO.BrameLia.Server.Domain.Model";

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == null || !typeName.StartsWith(AllowedNamespace + ".", StringComparison.Ordinal))
                {
                    throw new JsonSerializationException("Type '" + typeName + "' is not allowed in a test model.");
                }

                // The base binder loads the type from the assembly and type name, and the second
                // check then judges the actual resolved type rather than the text.
                Type type = base.BindToType(assemblyName, typeName);
                if (type.Namespace == null || !(type.Namespace == AllowedNamespace || type.Namespace.StartsWith(AllowedNamespace + ".", StringComparison.Ordinal)))
                {
                    throw new JsonSerializationException("Type '" + typeName + "' is not allowed in a test model.");
                }

                return type;
            }
        }
    }
}
