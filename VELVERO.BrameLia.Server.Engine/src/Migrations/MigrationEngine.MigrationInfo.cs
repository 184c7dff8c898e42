/*
 * Builds the per-item part of a migration preview. It matches an imported V200 model against the
 * rows already stored through DomainContext and appends one MigrationMessage per item to the
 * shared MigrationInfo. Each section follows the same path: a CompareLogic is set to ignore key
 * and timestamp members and to compare objects of different types by member name. Matched pairs
 * then become AreEqual or Update messages, model-only items become Add messages and store-only
 * items become Delete messages. The probe, parameter and test-rule sections run for one test and
 * return a flag that getMigrationInfoForTests folds into that test's verdict, while the snippet,
 * script-method and parameter-list sections cover the whole model. Messages are added to info as
 * soon as they are created and their type is filled in afterward, so list order follows the
 * traversal order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVERO.BrameLia.Data;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using KellermanSoftware.CompareNetObjects;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using MessageType = VELVERO.BrameLia.Server.Engine.Results.MessageType;
using Probe = VELVERO.BrameLia.Server.Domain.Probe;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Reports the probes of one test in two stages. Shared probe fields are compared first,
        /// and only if those agree is the type-specific detail row compared, so a probe is AreEqual
        /// only when both stages agree. The returned flag is set inside the new-probe pass and is
        /// read by getMigrationInfoForTests.
        /// </summary>
        private bool getMigrationInfoForProbes(Domain.Model.V200.Test modelTest, Domain.Test domainTest, MigrationInfo info,
            DomainContext domainContext)
        {
            var hasChanges = false;

            // Keys and the creation timestamp are excluded so only content members decide
            // equality. IgnoreObjectTypes lets the converted model probe and the domain entity be
            // compared member by member even though they are different classes.
            var probeComparer = new CompareLogic();
            probeComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "ProbeId", "CreatedAt" });
            probeComparer.Config.IgnoreObjectTypes = true;

            // Non-deleted probe ids of this test. The dynamic and static detail rows for them are
            // loaded once, before the loop, so each matched probe finds its detail row in memory.
            var probeIds = domainContext.Probes.Where(p => !p.IsDeleted && p.TestId == domainTest.TestId)
                .Select(p => p.ProbeId).ToList();
            var dynamicProbes = domainContext.DynamicProbes
                .Where(p => probeIds.Contains(p.ProbeId))
                .ToList();
            var staticProbes = domainContext.StaticProbes
                .Where(p => probeIds.Contains(p.ProbeId))
                .ToList();


            // In each tuple, Item1 is the model probe and Item2 the stored probe, as the uses of
            // Id, ToProbe, ProbeId and Type below show.
            foreach (var existing in getExistingProbes(modelTest, domainTest, domainContext))
            {
                // Added with no MessageType yet; the comparisons below choose between Update and
                // AreEqual.
                var existingProbeMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.Probe,
                    SubjectId = existing.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existing.Item1.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString()
                };

                info.Messages.Add(existingProbeMessage);

                // First stage: the model probe, converted with ToProbe, against the stored probe
                // row.
                var compResult = probeComparer.Compare(existing.Item1.ToProbe(), existing.Item2); // check if we have changes

                // Any difference in the shared fields settles the verdict as Update, and the
                // detail rows are not consulted.
                if (!compResult.AreEqual)
                {
                    existingProbeMessage.MessageType = MessageType.Warning;
                    existingProbeMessage.MigrationMessageType = MigrationMessageType.Update;
                }
                else
                {
                    // check sub-values
                    var subValueComparer = new CompareLogic();
                    // Type, Description and IsActive are ignored here as well, because the first
                    // stage already compared them. The raw model probe, not its converted form, is
                    // set against the detail row.
                    subValueComparer.Config.MembersToIgnore.AddRange(new[] { "Id", "ProbeId", "Type", "Description", "IsActive", "CreatedAt" });
                    subValueComparer.Config.IgnoreObjectTypes = true;
                    ComparisonResult subValueCompResult = null;

                    // Only DYNAMIC and STATIC have detail rows, and the labels are case-sensitive.
                    // For any other Type value subValueCompResult stays null and the probe falls
                    // to Update below; for example, a stored Type of "dynamic" in lower case
                    // matches neither label.
                    switch (existing.Item2.Type)
                    {
                        case "DYNAMIC":
                            // The detail row is looked up by the stored probe's ProbeId among the
                            // rows loaded before the loop.
                            var dynProbe = dynamicProbes.FirstOrDefault(p => p.ProbeId == existing.Item2.ProbeId);
                            subValueCompResult = subValueComparer.Compare(existing.Item1, dynProbe);
                            break;
                        case "STATIC":
                            var stProbe = staticProbes.FirstOrDefault(p => p.ProbeId == existing.Item2.ProbeId);
                            subValueCompResult = subValueComparer.Compare(existing.Item1, stProbe);
                            break;                            
                    }

                    // AreEqual needs a detail comparison that actually ran and found no
                    // difference. A null result, from an unknown Type, counts as a change.
                    if (subValueCompResult != null && subValueCompResult.AreEqual)
                    {
                        existingProbeMessage.MessageType = MessageType.Info;
                        existingProbeMessage.MigrationMessageType = MigrationMessageType.AreEqual;
                    }
                    else
                    {
                        existingProbeMessage.MessageType = MessageType.Warning;
                        existingProbeMessage.MigrationMessageType = MigrationMessageType.Update;
                    }
                }
            }

            // Model probes with no stored counterpart become Add messages keyed by the model id.
            getNewProbes(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var parMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.Probe,
                    SubjectId = p.Id.ToString(), // we will use the model id
                    SubjectName = p.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(parMsg);
                // Sets the flag that makes getMigrationInfoForTests report the owning test as
                // Update.
                hasChanges = true;
            });

            // Stored probes absent from the model become Delete warnings. They are keyed by the
            // domain ProbeId because they have no model id.
            getMissingProbes(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var parMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.Probe,
                    SubjectId = p.ProbeId.ToString(), // we will use the domain id
                    SubjectName = p.ProbeId.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(parMsg);
            });


            return hasChanges;
        }

        /// <summary>
        /// Parameter report for one test. It uses the same Add, Update, Delete and AreEqual scheme
        /// as probes, with a single comparison per matched pair and no detail stage.
        /// </summary>
        private bool getMigrationInfoForParameters(Domain.Model.V200.Test modelTest, Domain.Test domainTest,
            MigrationInfo info, DomainContext domainContext)
        {
            var hasChanges = false;

            var parComparer = new CompareLogic();
            // Test and TestId are ignored along with the keys, so the reference to the owning test
            // takes no part in the comparison.
            parComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "ParameterId", "TestId", "Test" });
            parComparer.Config.IgnoreObjectTypes = true;

            var parameterIds = domainContext.Parameters.Where(p => p.TestId == domainTest.TestId)
                .Select(p => p.ParameterId).ToList();

            foreach (var existing in getExistingParameters(modelTest, domainTest, domainContext))
            {
                var parMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.Parameter,
                    SubjectId = existing.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existing.Item1.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString()
                };

                info.Messages.Add(parMsg);

                // The model parameter is converted with ToParameter so both sides are
                // domain-shaped before comparing.
                var compResult = parComparer.Compare(existing.Item1.ToParameter(), existing.Item2);

                if (!compResult.AreEqual)
                {
                    parMsg.MessageType = MessageType.Warning;
                    parMsg.MigrationMessageType = MigrationMessageType.Update;
                }
                else
                {
                    parMsg.MessageType = MessageType.Info;
                    parMsg.MigrationMessageType = MigrationMessageType.AreEqual;
                }
            }

            getNewParameters(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var parMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.Parameter,
                    SubjectId = p.Id.ToString(), // we will use the model id
                    SubjectName = p.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(parMsg);
                // Set for each new parameter; getMigrationInfoForTests reads the returned flag.
                hasChanges = true;
            });

            // Stored parameters not in the model are reported by their domain ParameterId.
            getMissingParameters(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var parMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.Parameter,
                    SubjectId = p.ParameterId.ToString(), // we will use the domain id
                    SubjectName = p.ParameterId.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(parMsg);
            });


            return hasChanges;
        }

        private bool getMigrationInfoForTestRules(Domain.Model.V200.Test modelTest, Domain.Test domainTest,
            MigrationInfo info, DomainContext domainContext)
        {
            var hasChanges = false;

            var trComparer = new CompareLogic();
            // BoundToProbe is excluded together with the keys, the owning test and CreatedAt. A
            // rule whose only difference is its probe binding therefore reports AreEqual.
            trComparer.Config.MembersToIgnore.AddRange(new List<string>
            {
                "Id", "TestRuleId", "TestId", "Test", "BoundToProbe", "CreatedAt"
            });
            trComparer.Config.IgnoreObjectTypes = true;

            var testRuleIds = domainContext.TestRules.Where(tr => tr.TestId == domainTest.TestId)
                .Select(p => p.TestRuleId).ToList();

            foreach (var existing in getExistingTestRules(modelTest, domainTest, domainContext))
            {
                var trMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.TestRule,
                    SubjectId = existing.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existing.Item1.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString()
                };

                info.Messages.Add(trMsg);

                var compResult = trComparer.Compare(existing.Item1.ToDomainObject(), existing.Item2);


                if (!compResult.AreEqual)
                {
                    trMsg.MessageType = MessageType.Warning;
                    trMsg.MigrationMessageType = MigrationMessageType.Update;
                }
                else
                {
                    trMsg.MessageType = MessageType.Info;
                    trMsg.MigrationMessageType = MigrationMessageType.AreEqual;
                }
            }

            getNewTestRules(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var trMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.TestRule,
                    SubjectId = p.Id.ToString(), // we will use the model id
                    SubjectName = p.Id.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(trMsg);
                // Set for each new rule; the owning test's verdict reads the returned flag.
                hasChanges = true;
            });

            // Stored rules not in the model become Delete warnings keyed by TestRuleId.
            getMissingTestRules(modelTest, domainTest, domainContext).ForEach(p =>
            {
                var trMsg = new MigrationMessage
                {
                    SubjectType = SubjectType.TestRule,
                    SubjectId = p.TestRuleId.ToString(), // we will use the domain id
                    SubjectName = p.TestRuleId.ToString(),
                    ParentSubjectType = SubjectType.Test,
                    ParentSubjectId = domainTest.TestId.ToString(),
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(trMsg);
            });


            return hasChanges;
        }
       
        /// <summary>
        /// Model-wide snippet report, not tied to any test, so its messages carry no parent
        /// subject. It returns nothing, which keeps snippet changes out of every test verdict.
        /// </summary>
        private void getMigrationInfoForSnippets(Domain.Model.V200.TestModel model, MigrationInfo info,
            DomainContext domainContext)
        {
            // snippets
            var snippetComparer = new CompareLogic();
            snippetComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "SnippetId", "CreatedAt" });
            snippetComparer.Config.IgnoreObjectTypes = true;

            foreach (var existingSnippet in getExistingSnippets(model, domainContext)) // we ignore removed elements
            {
                var snippetMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.Snippet,
                    SubjectId = existingSnippet.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existingSnippet.Item1.Name,                    
                };

                info.Messages.Add(snippetMessage);

                // Unlike the per-test sections, the model snippet is compared with the stored
                // snippet directly, without conversion. IgnoreObjectTypes makes this a comparison
                // by member name.
                if (snippetComparer.Compare(existingSnippet.Item1, existingSnippet.Item2).AreEqual)
                {
                    snippetMessage.MessageType = MessageType.Info;
                    snippetMessage.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    snippetMessage.MessageType = MessageType.Warning;
                    snippetMessage.MigrationMessageType = MigrationMessageType.Update;
                }
            }


            // Snippets only in the model become Add messages named after the model snippet.
            foreach (var newSnippet in getNewSnippets(model, domainContext)) // we ignore removed elements
            {
                var snippetMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.Snippet,
                    SubjectId = newSnippet.Id.ToString(), // we will use the model id
                    SubjectName = newSnippet.Name,
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(snippetMessage);
            }

            // Stored snippets absent from the model become Delete warnings keyed by SnippetId and
            // named by the stored Name.
            foreach (var missingSnippet in getMissingSnippets(model, domainContext)) // we ignore removed elements
            {
                var snippetMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.Snippet,
                    SubjectId = missingSnippet.SnippetId.ToString(), // we will use the domain id
                    SubjectName = missingSnippet.Name,
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(snippetMessage);
            }
        }

        /// <summary>
        /// Script-method counterpart of the snippet report: the same three passes, with a direct
        /// model-to-domain comparison and no parent subject.
        /// </summary>
        private void getMigrationInfoForScriptMethods(Domain.Model.V200.TestModel model, MigrationInfo info,
            DomainContext domainContext)
        {
            // script methods
            var scriptMethodComparer = new CompareLogic();
            scriptMethodComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id","ScriptMethodId", "CreatedAt" });
            scriptMethodComparer.Config.IgnoreObjectTypes = true;

            foreach (var existingScriptMethod in
                getExistingScriptMethods(model, domainContext)) // we ignore removed elements
            {
                var scriptMethodMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ScriptMethod,
                    SubjectId =
                        existingScriptMethod.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existingScriptMethod.Item1.Name,
                };

                info.Messages.Add(scriptMethodMessage);

                // Equality ignores only Id, ScriptMethodId and CreatedAt, so any other member
                // difference yields Update.
                if (scriptMethodComparer.Compare(existingScriptMethod.Item1, existingScriptMethod.Item2).AreEqual)
                {
                    scriptMethodMessage.MessageType = MessageType.Info;
                    scriptMethodMessage.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    scriptMethodMessage.MessageType = MessageType.Warning;
                    scriptMethodMessage.MigrationMessageType = MigrationMessageType.Update;
                }
            }


            foreach (var newScriptMethod in getNewScriptMethods(model, domainContext)) // we ignore removed elements
            {
                var scriptMethodMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ScriptMethod,
                    SubjectId = newScriptMethod.Id.ToString(), // we will use the model id
                    SubjectName = newScriptMethod.Name,
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(scriptMethodMessage);
            }

            foreach (var missingScriptMethod in
                getMissingScriptMethods(model, domainContext)) // we ignore removed elements
            {
                var scriptMethodMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ScriptMethod,
                    SubjectId = missingScriptMethod.ScriptMethodId.ToString(), // we will use the domain id
                    SubjectName = missingScriptMethod.Name,
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(scriptMethodMessage);
            }
        }

        /// <summary>
        /// Parameter-list counterpart of the snippet report. The model list and the stored list are
        /// compared directly.
        /// </summary>
        private void getMigrationInfoForParameterLists(Domain.Model.V200.TestModel model, MigrationInfo info,
            DomainContext domainContext)
        {
            // parameter lists
            var parameterListComparer = new CompareLogic();
            parameterListComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "ParameterListId", "CreatedAt" });
            parameterListComparer.Config.IgnoreObjectTypes = true;

            foreach (var existingParameterList in
                getExistingParameterLists(model, domainContext)) // we ignore removed elements
            {
                var parameterListMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ParameterList,
                    SubjectId =
                        existingParameterList.Item1.Id.ToString(), // we will use the model id
                    SubjectName = existingParameterList.Item1.Name,
                };

                info.Messages.Add(parameterListMessage);

                // Any difference outside Id, ParameterListId and CreatedAt marks the list as
                // Update.
                if (parameterListComparer.Compare(existingParameterList.Item1, existingParameterList.Item2).AreEqual)
                {
                    parameterListMessage.MessageType = MessageType.Info;
                    parameterListMessage.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    parameterListMessage.MessageType = MessageType.Warning;
                    parameterListMessage.MigrationMessageType = MigrationMessageType.Update;
                }
            }


            foreach (var newParameterList in getNewParameterLists(model, domainContext)) // we ignore removed elements
            {
                var parameterListMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ParameterList,
                    SubjectId = newParameterList.Id.ToString(), // we will use the model id
                    SubjectName = newParameterList.Name,
                    MessageType = MessageType.Info,
                    MigrationMessageType = MigrationMessageType.Add
                };

                info.Messages.Add(parameterListMessage);
            }

            foreach (var missingParameterList in
                getMissingParameterLists(model, domainContext)) // we ignore removed elements
            {
                // Stored lists not in the model are keyed by their domain ParameterListId.
                var parameterListMessage = new MigrationMessage
                {
                    SubjectType = SubjectType.ParameterList,
                    SubjectId = missingParameterList.ParameterListId.ToString(), // we will use the domain id
                    SubjectName = missingParameterList.Name,
                    MessageType = MessageType.Warning,
                    MigrationMessageType = MigrationMessageType.Delete
                };

                info.Messages.Add(parameterListMessage);
            }
        }

        /// <summary>
        /// Pairs each model datasource with the stored datasource whose DatasourceId equals the
        /// model Id. Soft-deleted rows are joined only when includeDeleted is true.
        /// </summary>
        private List<Tuple<Domain.Model.V200.Datasource, Domain.Datasource>> getExistingDatasources
            (Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // The stored side is materialised with ToList, so the join runs in memory as an inner
            // join. For example, model ids 1 and 2 against stored ids 2 and 3 yield the single
            // pair (2, 2). Unmatched items on either side are left for the new and missing
            // helpers.
            return (model.Datasources
                .Join(domainContext.Datasources.Where(p => includeDeleted || !p.IsDeleted).ToList()
                    , o => o.Id
                    , i => i.DatasourceId
                    , (o, i) => new Tuple<Domain.Model.V200.Datasource, Domain.Datasource>(o, i))).ToList();
        }
    }
}
