/*
 * Test method that reads a datasource's filtered catalog schema and compares it with the snapshot
 * stored in the previous test result's XML payload. EvaluateTestResultAsync checks the required
 * settings, tokenizes the Includes and Excludes filters, loads the datasource and asks the schema
 * provider for that datasource type to read the catalog. The current snapshot is serialized into
 * the test result's PayloadXml, so a later run can deserialize it as its baseline.
 * CompareNetObjects reports each difference to a callback, where getDrifts turns it into Drift
 * records that are saved with the snapshot.
 */
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Schema;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using KellermanSoftware.CompareNetObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Catalog = VELVERO.BrameLia.Server.Domain.Schema.Catalog;
using Column = VELVERO.BrameLia.Server.Domain.Schema.Column;
using Table = VELVERO.BrameLia.Server.Domain.Schema.Table;
using View = VELVERO.BrameLia.Server.Domain.Schema.View;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift
{
	public class SchemaDriftMethod : IMethodImplementation
	{
		/// <summary>
		/// Parent container scope; each evaluation opens a child scope from it to resolve the
		/// engine, test and datasource services.
		/// </summary>
		private readonly ILifetimeScope lifetimeScope;

		private readonly ISchemaProviderFactory schemaProviderFactory;

		/// <summary>
		/// Built once per instance on first access. Holds three settings, Datasource, Includes and
		/// Excludes. Only Includes is marked Required (default "*"), yet a missing Datasource value
		/// still makes evaluation return an Error.
		/// </summary>
		private Lazy<List<MethodParameterDefinition>> parameterDefinitionsLazy = new Lazy<List<MethodParameterDefinition>>(() => new List<MethodParameterDefinition>
		{
			new MethodParameterDefinition
			{
				Id = new Guid("A15F2585-24E3-4D67-BC17-609F928C30B5"),
				UniqueName = "Datasource",
				Type = MethodParameterType.Datasource,
				Unit = MethodParameterUnit.None,
				Label = new Dictionary<string, string>
				{
					{ "en", "Datasource" },
					{ "de", "Datenquelle" }
				},
				Description = new Dictionary<string, string>
				{
					{ "en", "Choose the datasource whose schema has to be checked. Currently you can choose only OLE DB datasources." },
					{ "de", "Wählen Sie die Datenquelle aus, deren Schema überprüft werden soll. Momentan können Sie nur OLE DB Datenquellen wählen." }
				},
				Help = new Dictionary<string, string>
				{
					{"en", "https://docs.example/en/doc/testmethods/schemadrift" },
					{ "de", "https://docs.example/de/doc/testmethods/schemadrift" }
				},
				Sort = 1,
				Required = false,
				DefaultValue = ""
			},
			new MethodParameterDefinition
			{
				Id = new Guid("C912A6A1-D01D-4DBB-82A9-BA7C9002056F"),
				UniqueName = "Includes",
				Type = MethodParameterType.String,
				Unit = MethodParameterUnit.None,
				Label = new Dictionary<string, string>
				{
					{ "en", "Includes" },
					{ "de", "Einschlüsse" }
				},
				Description = new Dictionary<string, string>
				{
					{ "en", "Enter a semicolon-separated list of objects to include into the schema comparison." },
					{ "de", "Geben Sie eine Semikolon-separierte Liste von Objekt-Namen an, welche Sie beim Schema-Vergleich berücksichtigen wollen. Verwenden Sie * als Platzhalter." }
				},
				Help = new Dictionary<string, string>
				{
					{ "en", "https://docs.example/en/doc/testmethods/schemadrift" },
					{ "de", "https://docs.example/de/doc/testmethods/schemadrift" }
				},
				Sort = 1,
				Required = true,
				DefaultValue = "*"
			},
			new MethodParameterDefinition
			{
				Id = new Guid("2005CACA-2851-4768-B93E-FCC5718B4500"),
				UniqueName = "Excludes",
				Type = MethodParameterType.String,
				Unit = MethodParameterUnit.None,
				Label = new Dictionary<string, string>
				{
					{ "en", "Excludes" },
					{ "de", "Ausschlüsse" }
				},
				Description = new Dictionary<string, string>
				{
					{ "en","Enter a semicolon-separated list of objects to exclude from the schema comparison." },
					{ "de", "Geben Sie eine Semikolon-separierte Liste von Objekt-Namen an, welche Sie vom Schema-Vergleich ausschliessen wollen." }
				},
				Help = new Dictionary<string, string>
				{
					{ "en", "https://docs.example/en/doc/testmethods/schemadrift" },
					{ "de", "https://docs.example/de/doc/testmethods/schemadrift" }
				},
				Sort = 1,
				Required = false,
				DefaultValue = ""
			}
		});

		/// <summary>
		/// Localized texts keyed by the MessageId set on EvaluateTestResult: 100 for errors, 101
		/// when no usable previous result exists, 102 when drifts were found.
		/// </summary>
		private Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() => new Dictionary<int, Dictionary<string, string>>
		{
			{ 100, new Dictionary<string, string> {
					{ "en", "The test has been stopped because of an error." },
					{ "de", "Die Testausführung wurde aufgrund eines Fehlers abgebrochen." }
					}
			},
			{ 101, new Dictionary<string, string> {
					{ "en", "There is no previous test result to compare the schema against." },
					{ "de", "Es gibt noch keine vorangehende Testausführung, um das Schema dagegen zu vergleichen." }
					}
			},
			{ 102, new Dictionary<string, string> {
					{ "en", "The schema has changed since the last test execution. You can find details in the XML-document attached to the test result." },
					{ "de", "Das Schema hat sich seit der letzten Testausführung verändert. Details zu den Änderungen finden Sie im XML-Dokument das dem Testresultat angehängt ist." }
					}
			}
		});

		public SchemaDriftMethod(ILifetimeScope lifetimeScope, ISchemaProviderFactory schemaProviderFactory)
		{
			this.lifetimeScope = lifetimeScope;
			this.schemaProviderFactory = schemaProviderFactory;
		}

		public List<MethodParameterDefinition> ParameterDefinitions => parameterDefinitionsLazy.Value;

		/// <summary>
		/// Minimum and maximum are both zero, so no probes are allowed.
		/// </summary>
		public int? MinProbesCount => 0;

		public int? MaxProbesCount => 0;

		/// <summary>
		/// Builds a new list on every access, offering both auto- and manually-resolvable issue
		/// processing.
		/// </summary>
		public List<IssueProcessingDefinition> IssueProcessingDefinitions =>
			new List<IssueProcessingDefinition>
			{
				new IssueProcessingDefinition
				{
					IssueProcessingMode = IssueProcessingMode.AutoResolvable
				},
				new IssueProcessingDefinition
				{
					IssueProcessingMode = IssueProcessingMode.ManualResolvable
				}
			};

		#region EvaluateTestResultAsync

		/// <summary>
		/// Throws PrerequisitesNotMetException naming each required definition whose Id has no
		/// matching test parameter. With the current definitions only Includes can be named: "The
		/// following required testmethod-settings are missing: Includes". The caller's catch turns
		/// this into an Error with MessageId 100.
		/// </summary>
		private void checkRequiredParameters(TestResult testResult)
		{
			if (!ParameterDefinitions
				.Where(p => p.Required)
				.Select(p => p.Id)
				.All(paramId => testResult.Test.Parameters.Any(p => p.MethodParameterId.Equals(paramId))))
			{
				var missingParameters = ParameterDefinitions
					.Where(p => p.Required && !testResult.Test.Parameters.Any(tp => tp.MethodParameterId.Equals(p.Id)))
					.Select(p => p.UniqueName)
					.ToList();
				var parameters = string.Join(", ", missingParameters);
				throw new PrerequisitesNotMetException($"The following required testmethod-settings are missing: {parameters}");
			}
		}

		/// <summary>
		/// Finds the definition by UniqueName, ignoring case, then returns the test's parameter
		/// carrying that definition's Id, or null when the test has none. Callers treat null as an
		/// empty filter or a missing datasource.
		/// </summary>
		private TestParameter getParameter(TestContext context, string uniqueName)
		{
			var paramId = ParameterDefinitions.FirstOrDefault(pd => pd.UniqueName.Equals(uniqueName, StringComparison.InvariantCultureIgnoreCase))?.Id;
			if (paramId == Guid.Empty)
			{
				throw new NotExistsException();
			}
			return context.TestResult.Test.Parameters.FirstOrDefault(p => p.MethodParameterId.Equals(paramId));
		}

		private List<string> getIncludes(TestContext context)
		{
			var param = getParameter(context, "Includes");

			return tokenizeFilters(param);
		}

		private List<string> getExcludes(TestContext context)
		{
			var param = getParameter(context, "Excludes");

			return tokenizeFilters(param);
		}

		/// <summary>
		/// Turns a filter setting into trimmed tokens: newlines are removed, commas count as
		/// semicolons, then the text is split on ';'. For "dbo.*, sales.Orders;\n x" this gives
		/// "dbo.*", "sales.Orders", "x". Empty segments are kept, so "a;;b" yields "a", "", "b". A
		/// null parameter or blank value gives an empty list.
		/// </summary>
		private static List<string> tokenizeFilters(TestParameter parameter)
		{
			if (parameter == null || string.IsNullOrWhiteSpace(parameter.ValueString))
			{
				return new List<string>();
			}
			var tokens = parameter.ValueString.Trim();
			// Newlines are removed rather than replaced, so a line break alone joins two names
			// instead of separating them.
			tokens = tokens.Replace("\r\n", "").Replace("\n", "");
			if (tokens.Contains(','))
			{
				tokens = tokens.Replace(",", ";");
			}

			var result = tokens.Split(';');
			for (var i = 0; i < result.Length; i++)
			{
				result[i] = result[i].Trim();
			}

			return result.ToList();
		}

		#endregion EvaluateTestResultAsync

		public Dictionary<int, Dictionary<string, string>> MessageTranslations => messageTranslationsLazy.Value;

		/// <summary>
		/// Opens a child scope, validates the settings, reads the current catalog and compares it
		/// with the previous result's deserialized snapshot. Failures inside the try block become
		/// Error results instead of exceptions. A missing baseline gives Failed with 101, equal
		/// schemas give Success, and drifts give Failed with 102.
		/// </summary>
		public async Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options,
			CancellationToken cancellationToken)
		{

			// Services resolved here live only for this evaluation and are disposed with the scope
			// when the method returns.
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var testEngine = innerLifetimeScope.Resolve<ITestEngine>();
				var testService = innerLifetimeScope.Resolve<ITestService>();
				var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

				// Any exception from here on becomes an Error result with MessageId 100 and the
				// exception attached. This includes PrerequisitesNotMetException from the settings
				// check.
				try
				{
					checkRequiredParameters(context.TestResult);

					var includes = getIncludes(context);
					var excludes = getExcludes(context);

					var datasourceParameter = getParameter(context, "Datasource");

					// The test has no parameter for the Datasource definition. That setting is not
					// marked Required, so the settings check does not catch this case.
					if (datasourceParameter == null)
					{
						return new EvaluateTestResult
						{
							Status = TestResultStatusEnum.Error,
							Message =
								"The Datasource-Parameter couldn't be found!",
							MessageId = 100
						};
					}
					if (datasourceParameter.ValueNumeric == null)
					{
						return new EvaluateTestResult
						{
							Status = TestResultStatusEnum.Error,
							Message =
								"The Datasource-Parameter has no value!",
							MessageId = 100
						};
					}
					var datasourceId = Convert.ToInt32(datasourceParameter.ValueNumeric.Value);
					var datasource = await datasourceService.GetDatasourceByIdAsync(datasourceId, true);
					if (datasource == null)
					{
						return new EvaluateTestResult
						{
							Status = TestResultStatusEnum.Error,
							Message =
								$"The Datasource with the ID {datasourceId} couldn't be found!",
							MessageId = 100
						};
					}


					// The provider is chosen by datasource type; includes and excludes narrow
					// which objects the returned catalog contains.
					var catalog =
						await schemaProviderFactory.Get(datasource.Type).GetCatalogSchemaAsync(datasource, includes,
							excludes);

					var schemaInfo = new SchemaInfo { Catalog = catalog };

					// Fetches the previous test result relative to this one; its PayloadXml is
					// expected to hold the baseline snapshot.
					var previousTestResult = await testService.GetPreviousTestResultAsync(context.TestResult.TestResultId, 1);
					if (previousTestResult == null)
					{
						// The current snapshot is stored anyway, so the next run has a baseline to
						// compare against.
						setPayload(context, schemaInfo);

						return new EvaluateTestResult { Status = TestResultStatusEnum.Failed, Message = "There is no previous TestResult.", MessageId = 101 };
					}


					SchemaInfo previousSchemaInfo = null;
					// A payload that cannot be read as SchemaInfo is treated like a missing
					// baseline: the current snapshot replaces it and the result is Failed with
					// 101.
					try
					{
						var serializer = new XmlSerializer(typeof(SchemaInfo));
						using (var reader = previousTestResult.PayloadXml.CreateReader())
						{
							previousSchemaInfo = (SchemaInfo)serializer.Deserialize(reader);
						}
					}
					catch (Exception)
					{
						setPayload(context, schemaInfo);

						return new EvaluateTestResult { Status = TestResultStatusEnum.Failed, Message = "There is no previous TestResult.", MessageId = 101 };
					}


					// catalog schema only holds fullname and name, so if a new schema is empty
					// and the old one only holds name and fullname, we're fine
					if (
						catalog.Name.Equals(previousSchemaInfo.Catalog.Name)
						&&
						catalog.Tables.Count == 0
						&&
						previousSchemaInfo.Catalog.Tables.Count == 0
						&&
						catalog.Views.Count == 0
						&&
						previousSchemaInfo.Catalog.Views.Count == 0
						)
					{
						// Same catalog name and no tables or views on either side, so Success is
						// returned before any comparison.
						return new EvaluateTestResult { Status = TestResultStatusEnum.Success };
					}

					var drifts = new List<Drift>();

					var cmpLogic = new CompareLogic();
					cmpLogic.Config.MembersToIgnore.AddRange(new List<string>()
					{
						// because of the differences between MSSQL and Teradata
						"LengthSerializable", "ScaleSerializable", "PrecisionSerializable"
					});

					// List items are paired by these keys instead of by position: tables and views
					// by Name and Schema, columns by Name. An item whose key exists on only one
					// side has no partner to compare with.
					var matchingSpec = new Dictionary<Type, IEnumerable<string>>();
					matchingSpec.Add(typeof(Table), new[] { "Name", "Schema" });
					matchingSpec.Add(typeof(Column), new[] { "Name" });
					matchingSpec.Add(typeof(View), new[] { "Name", "Schema" });
					cmpLogic.Config.CollectionMatchingSpec = matchingSpec;

					cmpLogic.Config.IgnoreCollectionOrder = true;
					// Lifts the library's difference limit, so every difference reaches the
					// callback instead of the comparison stopping early.
					cmpLogic.Config.MaxDifferences = int.MaxValue;
					cmpLogic.Config.DifferenceCallback = diff =>
					{
						var driftFromDiff = getDrifts(diff);

						drifts.AddRange(driftFromDiff);
					};

					// The previous catalog goes in as the first object and the current one as the
					// second. getDrifts relies on this order to tell added from removed items and
					// old from new values.
					var comparisonResult = cmpLogic.Compare(previousSchemaInfo.Catalog, catalog);

					// The snapshot and its drift list are stored before the outcome is chosen, so
					// both Success and Failed 102 keep a baseline for the next run.
					schemaInfo.Drifts = drifts;
					setPayload(context, schemaInfo);

					if (comparisonResult.AreEqual)
					{
						return new EvaluateTestResult { Status = TestResultStatusEnum.Success };
					}

					return new EvaluateTestResult { Status = TestResultStatusEnum.Failed, Message = "The schema has changed.", MessageId = 102 };
				}
				catch (Exception ex)
				{
					return new EvaluateTestResult
					{
						Status = TestResultStatusEnum.Error,
						Message = "The Test-Evaluation threw an unhandled exception!",
						MessageId = 100,
						Exception = ex
					};
				}
			}
		}

		/// <summary>
		/// Converts one comparison difference into at most one Drift. The kind of change comes from
		/// the property path, and the names come from the object the difference belongs to.
		/// </summary>
		private List<Drift> getDrifts(Difference diff)
		{
			var drifts = new List<Drift>();

			var objectType = ObjectType.Catalog;
			string fullname = null, catalog = null, schema = null, table = null, view = null, column = null;
			var driftType = DriftType.Add;
			string previousValue = null, newValue = null;

			// determine the type of object from the property-name
			var pathParts = diff.PropertyName.Split('.');
			// The last dot-separated segment of the property path, lower-cased, names either the
			// collection or the changed property.
			var lastPart = pathParts[pathParts.Length - 1].ToLower();

			// if its a diff in the array itself (length changed)
			if (diff.ChildPropertyName == "Count")
			{
				if (lastPart == "columns" || lastPart == "tables" || lastPart == "views")
				{
					if (lastPart == "tables")
					{
						objectType = ObjectType.Table;
					}
					else if (lastPart == "views")
					{
						objectType = ObjectType.View;
					}
					else if (lastPart == "columns")
					{
						objectType = ObjectType.Column;
					}
					return drifts;
				}
			}

			object driftingObject = null;

			// if its a deleted/added item in the array's property
			if (diff.ChildPropertyName == "Item")
			{
				// Object1 comes from the previous catalog, so an item missing there was added and
				// one present there was removed.
				driftingObject = diff.Object1 ?? diff.Object2;
				if (diff.Object1 == null)
				{
					driftType = DriftType.Add;
				}
				else
				{
					driftType = DriftType.Remove;
				}
			}
			else // if its a simple property of the array item that has changed
			{
				// The changed value belongs to its parent item, which supplies the names. Property
				// names not listed below leave driftType at its initial Add.
				driftingObject = diff.ParentObject1 ?? diff.ParentObject2;
				switch (lastPart.ToLower())
				{
					case "nullable":
						driftType = DriftType.NullableChange;
						break;

					case "precision":
						driftType = DriftType.PrecisionChange;
						break;

					case "scale":
						driftType = DriftType.ScaleChange;
						break;

					case "length":
						driftType = DriftType.MaxLengthChange;
						break;

					case "ordinal":
						driftType = DriftType.OrdinalChange;
						break;

					case "datatype":
						driftType = DriftType.DatatypeChange;
						break;
				}

				previousValue = diff.Object1Value;
				newValue = diff.Object2Value;
			}

			// Name fields are filled by the item's runtime type, and a column carries both table
			// and view. Any other type keeps ObjectType Catalog with all names null.
			if (driftingObject is Catalog)
			{
				var catalog1 = (Catalog)driftingObject;
				objectType = ObjectType.Catalog;
				fullname = catalog1.Name;
				catalog = catalog1.Name;
			}
			else if (driftingObject is Table)
			{
				var table1 = (Table)driftingObject;

				objectType = ObjectType.Table;
				fullname = table1.Fullname;
				catalog = table1.Catalog;
				schema = table1.Schema;
				table = table1.Name;
			}
			else if (driftingObject is View)
			{
				var view1 = (View)driftingObject;

				objectType = ObjectType.View;
				fullname = view1.Fullname;
				catalog = view1.Catalog;
				schema = view1.Schema;
				view = view1.Name;
			}
			else if (driftingObject is Column)
			{
				var column1 = (Column)driftingObject;

				objectType = ObjectType.Column;
				fullname = column1.Fullname;
				catalog = column1.Catalog;
				table = column1.Table;
				view = column1.View;
				schema = column1.Schema;
				column = column1.Name;
			}

			var drift = new Drift
			{
				ObjectType = objectType,
				Fullname = fullname,
				Catalog = catalog,
				Schema = schema,
				Table = table,
				View = view,
				Column = column,
				DriftType = driftType,
				PreviousValue = previousValue,
				NewValue = newValue
			};

			drifts.Add(drift);

			return drifts;
		}

		/// <summary>
		/// Serializes the snapshot into a fresh XDocument and replaces the test result's
		/// PayloadXml. Disposing the writer at the end of the using block flushes the content into
		/// the document before it is assigned.
		/// </summary>
		private static void setPayload(TestContext context, SchemaInfo schemaInfo)
		{
			var serializer = new XmlSerializer(typeof(SchemaInfo));

			var xDoc = new XDocument();
			using (var writer = xDoc.CreateWriter())
			{
				serializer.Serialize(writer, schemaInfo);
			}
			context.TestResult.PayloadXml = xDoc;
		}
	}
}
