/*
 * Turns stored alert definitions into C# scripts and runs them against messages from the
 * messenger. Initialize fills missing trigger graphs, loads active alerts into compiledAlerts,
 * subscribes to the messenger and starts consumer threads for the actions queue, in that order.
 * Each execution or issue message becomes one EventContext. Every loaded alert's trigger scripts
 * run against it, and the first script that returns true queues one AlertAction per handler of
 * that alert. A background consumer takes actions from the queue, reloads the entities by id,
 * checks the license feature the handler needs and runs the handler. The create, update and delete
 * methods rebuild scripts, check licenses, save through a DomainContext resolved from a child
 * Autofac scope and send AlertCreated, AlertChanged or AlertDeleted, which this same instance
 * observes in order to rebuild compiledAlerts from the database.
 */
using Autofac;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts.Exceptions;
using VELVERO.BrameLia.Server.Engine.Alerts.Globals;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Messages;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// Message handlers, the action consumer threads and the public methods of one instance all
    /// share compiledAlerts, the actions queue and the cancellation token source.
    /// </summary>
    public class AlertsEngine : IAlertsEngine, IDisposable
    {
		/// <summary>
		/// Root scope from which every method opens a child scope to resolve DomainContext,
		/// factories and services for the duration of one call or one queued action.
		/// </summary>
		private readonly ILifetimeScope lifetimeScope;
		/// <summary>
		/// Read only by Initialize, to decide whether the engine starts at all.
		/// </summary>
		private readonly IEnvironmentInfo environmentInfo;
		private readonly ILogger logger;
		/// <summary>
		/// Used both ways: it is observed for execution, issue and alert messages, and it sends
		/// AlertCreated, AlertChanged and AlertDeleted after saving. Those messages come back to
		/// this same instance and trigger a full reload.
		/// </summary>
		private readonly IMessenger messenger;
		/// <summary>
		/// Its token is handed to every script run and every handler call, and the consumer loop
		/// checks it after each action; Dispose cancels it.
		/// </summary>
		private readonly CancellationTokenSource cancellationTokenSource;

		private object alertsMutex = new object();
		/// <summary>
		/// Compiled alerts keyed by AlertId. loadAllAlertsAsync rebuilds it as a whole, and every
		/// message reads it. processMessageAsync iterates Values, which ConcurrentDictionary
		/// returns as a snapshot, so a reload running at the same time cannot break that
		/// enumeration.
		/// </summary>
		private ConcurrentDictionary<int, CompiledAlert> compiledAlerts = new ConcurrentDictionary<int, CompiledAlert>();

		/// <summary>
		/// Producer-consumer queue between EnqueueAction and the consumer threads. It has no
		/// capacity limit, so Add never blocks, and CompleteAdding lets GetConsumingEnumerable end
		/// once the queue is empty.
		/// </summary>
		private BlockingCollection<AlertAction> actions = new BlockingCollection<AlertAction>();
		/// <summary>
		/// Number of consumer threads that initializeActionQueue starts; with the value 1, actions
		/// run one after another in the order they were queued.
		/// </summary>
		private int numThreadsActionQueue = 1;

		/// <summary>
		/// Only stores dependencies and creates the token source; nothing is loaded or subscribed
		/// until Initialize is called.
		/// </summary>
		public AlertsEngine(
			ILifetimeScope lifetimeScope,
			ILogger logger, 
			IEnvironmentInfo environmentInfo, 
			IMessenger messenger)
		{
			this.lifetimeScope = lifetimeScope;
			this.logger = logger;
			this.environmentInfo = environmentInfo;
			this.messenger = messenger;
			
			cancellationTokenSource = new CancellationTokenSource();
		}

		/// <summary>
		/// CompleteAdding goes first so that EnqueueAction stops accepting work and the consumer
		/// loop can finish. Cancel then signals running scripts and handler calls. With
		/// throwOnFirstException true, a throwing cancellation callback propagates out of Dispose
		/// at once.
		/// </summary>
		public void Dispose()
		{
			actions.CompleteAdding();
			cancellationTokenSource.Cancel(throwOnFirstException: true);
		}

        /// <summary>
        /// Does nothing unless the environment is configured and IsEntityFrameworkCommand is false,
        /// so in that mode no alert is read or compiled. Graphs are migrated before loading because
        /// loadAllAlertsAsync builds scripts from graphs. Alerts are loaded before the observers
        /// subscribe, so the first messages are not evaluated against an empty dictionary.
        /// </summary>
        public void Initialize()
		{
			if (environmentInfo.IsConfigured && !environmentInfo.IsEntityFrameworkCommand)
			{
				logger.Information($"Initializing AlertsEngine.");

				// Wait blocks the caller, and a failure surfaces as an AggregateException wrapping
				// the migration exception; the remaining steps then do not run.
				MigrateOldAlertsAsync().Wait();

				loadAllAlertsAsync().Wait();

				initializeObservers();

				// Actions queued by messages that arrive before this call simply wait in the
				// unbounded queue until a consumer thread starts.
				initializeActionQueue();
			}
		}

		private void initializeObservers()
		{
			// Each Subscribe gets an async lambda that Rx treats as a plain Action, so Rx does not
			// await it. Messages can therefore be processed concurrently, and Rx never sees their
			// exceptions, which is why every target method catches and logs its own.
			var messageObserver = messenger.GetObserver<MessageBase>(true);
			messageObserver.OfType<SuiteExecutionStarted>().Subscribe(async msg => await processMessageAsync(msg));
			messageObserver.OfType<SuiteExecutionFinished>().Subscribe(async msg => await processMessageAsync(msg));
			messageObserver.OfType<TestExecutionStarted>().Subscribe(async msg => await processMessageAsync(msg));
			messageObserver.OfType<TestExecutionFinished>().Subscribe(async msg => await processMessageAsync(msg));

			// Alert changes do not patch compiledAlerts; each one reloads and recompiles all
			// active alerts from the database.
			messageObserver.OfType<AlertCreated>().Subscribe(async msg => await processAlertCreated(msg));
			messageObserver.OfType<AlertChanged>().Subscribe(async msg => await processAlertChange(msg));
			messageObserver.OfType<AlertDeleted>().Subscribe(async msg => await processAlertDeleted(msg));

			// Issue messages take the same path as execution messages; only EventContextFactory
			// tells them apart.
			messageObserver.OfType<IssuesCreated>().Subscribe(async msg => await processMessageAsync(msg));
			messageObserver.OfType<IssuesModified>().Subscribe(async msg => await processMessageAsync(msg));
			messageObserver.OfType<IssuesDeleted>().Subscribe(async msg => await processMessageAsync(msg));
        }
		
		/// <summary>
		/// Fills the Graph of triggers in non-deleted alerts that still have a non-customized
		/// trigger without a graph. It uses the alert's AlertTemplateId and the pipe-separated
		/// Suites or Tests list of the first trigger. It is public, and Initialize calls it before
		/// loading, so each non-customized trigger has a graph to build its script from.
		/// </summary>
		public async Task MigrateOldAlertsAsync()
		{
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				try
				{
#pragma warning disable CS0612 // Type or member is obsolete

					var domainContext = innerLifetimeScope.Resolve<DomainContext>();

					// Only alerts with at least one empty, non-customized trigger are loaded, but
					// the loop below rewrites the graph of every trigger of such an alert.
					var activeAlertsWithEmptyGraphs = await domainContext.Alerts
						.Include(a => a.Triggers)
						.Include(a => a.Handlers)
						.Where
						(
							a =>
								!a.IsDeleted
								&& a.Triggers.Any(t => String.IsNullOrEmpty(t.Graph) && !t.IsCustomized)
						)
						.ToListAsync();

					foreach (var alert in activeAlertsWithEmptyGraphs)
					{
						try
						{
							foreach (var trigger in alert.Triggers)
							{
								try
								{
									// If AlertTemplateId is none of 1 to 6, graph stays null and
									// graph.ToString() throws; the catch chain turns that into an
									// exception that ends the whole migration.
									JObject graph = null;

									// Each template starts from a fixed graph. First comes a
									// locked AND 'Event Filter' group, then, for templates 3 and
									// 4, a locked OR 'Execution Scope Filter' group, and last an
									// open OR group with no rules that receives the suite or test
									// ids.
									switch (alert.AlertTemplateId)
									{
										case 1: //testsuite failed
											// Json.NET's parser accepts the unquoted property
											// names and single-quoted strings used in these
											// literals.
											graph = JObject.Parse
											(
											   @"{
								                        operator: 'AND',
                                                        groups:
                                                            [
                                                            {
                                                                name: 'Event Filter',
								                        operator: 'AND',
						                        locked: true,
						                        collapsed: true,
						                        rules:
                                                                    [

                                                                {
                                                                    field: 'EVENTGROUP',
						                        comparator: 'EQ',
						                        value: 'EXECUTION'

                                                                },
						                        {
                                                                    field: 'EVENT',
						                        comparator: 'EQ',
						                        value: 'EXECUTIONFINISHED'

                                                                },
						                        {
                                                                    field: 'EVENTSCOPE',
						                        comparator: 'EQ',
						                        value: 'SUITE'

                                                                },
						                        {
                                                                    field: 'OUTCOME',
						                        comparator: 'EQ',
						                        value: 'FAILED',
						                        }
						                        ]
					                        },
					                        {
						                        operator: 'OR',
						                        locked: false,
						                        rules: []
					                        }
				                        ]
				                        }"
											);
											break;
										case 2: //testsuite succeeded
											graph = JObject.Parse
											(
											   @"{
				                        operator: 'AND',
				                        groups: [
					                        {
						                        name: 'Event Filter',
						                        operator: 'AND',
						                        locked: true,
						                        collapsed: true,
						                        rules: [
							                        {
								                        field: 'EVENTGROUP',
								                        comparator: 'EQ',
								                        value: 'EXECUTION'
							                        },
							                        {
								                        field: 'EVENT',
								                        comparator: 'EQ',
								                        value: 'EXECUTIONFINISHED'
							                        },
							                        {
								                        field: 'EVENTSCOPE',
								                        comparator: 'EQ',
								                        value: 'SUITE'
							                        },
							                        {
								                        field: 'OUTCOME',
								                        comparator: 'EQ',
								                        value: 'SUCCESSFUL'
							                        }
						                        ]
					                        },
					                        {
						                        operator: 'OR',
						                        locked: false,
						                        rules: []
					                        }
				                        ]
			                        }"
											);
											break;
										case 3: //test failed
											graph = JObject.Parse
											(
											   @"{
					                        operator: 'AND',
					                        groups: [
						                        {
							                        name: 'Event Filter',
							                        operator: 'AND',
							                        locked: true,
							                        collapsed: true,
							                        rules: [
								                        {
									                        field: 'EVENTGROUP',
									                        comparator: 'EQ',
									                        value: 'EXECUTION'
								                        },
								                        {
									                        field: 'EVENT',
									                        comparator: 'EQ',
									                        value: 'EXECUTIONFINISHED'
								                        },
								                        {
									                        field: 'OUTCOME',
									                        comparator: 'EQ',
									                        value: 'FAILED',
								                        }
							                        ]
						                        },
						                        {
                                                        name: 'Execution Scope Filter',
							                        operator: 'OR',
							                        locked: true,
							                        collapsed: true,
							                        rules: [
								                        {
									                        field: 'EVENTSCOPE',
									                        comparator: 'EQ',
									                        value: 'TESTINSUITE'
								                        },
								                        {
									                        field: 'EVENTSCOPE',
									                        comparator: 'EQ',
									                        value: 'TESTSTANDALONE'
								                        }
							                        ]
						                        },
						                        {
							                        operator: 'OR',
							                        locked: false,
							                        rules: []
						                        }
					                        ]
				                        }"
											);
											break;
										case 4: //test succeeded
											graph = JObject.Parse
											(
											   @"{
					                        operator: 'AND',
					                        groups: [
						                        {
							                        name: 'Event Filter',
							                        operator: 'AND',
							                        locked: true,
							                        collapsed: true,
							                        rules: [
								                        {
									                        field: 'EVENTGROUP',
									                        comparator: 'EQ',
									                        value: 'EXECUTION'
								                        },
								                        {
									                        field: 'EVENT',
									                        comparator: 'EQ',
									                        value: 'EXECUTIONFINISHED'
								                        },
								                        {
									                        field: 'OUTCOME',
									                        comparator: 'EQ',
									                        value: 'SUCCESSFUL',
								                        }
							                        ]
						                        },
						                        {
                                                        name: 'Execution Scope Filter',
							                        operator: 'OR',
							                        locked: true,
							                        collapsed: true,
							                        rules: [
								                        {
									                        field: 'EVENTSCOPE',
									                        comparator: 'EQ',
									                        value: 'TESTINSUITE'
								                        },
								                        {
									                        field: 'EVENTSCOPE',
									                        comparator: 'EQ',
									                        value: 'TESTSTANDALONE'
								                        }
							                        ]
						                        },
						                        {
							                        operator: 'OR',
							                        locked: false,
							                        rules: []
						                        }
					                        ]
				                        }"
											);
											break;
										case 5: //standalone test failed
											graph = JObject.Parse
											(
											   @"{
				                        operator: 'AND',
				                        groups: [
					                        {
						                        name: 'Event Filter',
						                        operator: 'AND',
						                        locked: true,
						                        collapsed: true,
						                        rules: [
							                        {
								                        field: 'EVENTGROUP',
								                        comparator: 'EQ',
								                        value: 'EXECUTION'
							                        },
							                        {
								                        field: 'EVENT',
								                        comparator: 'EQ',
								                        value: 'EXECUTIONFINISHED'
							                        },
							                        {
								                        field: 'EVENTSCOPE',
								                        comparator: 'EQ',
								                        value: 'TESTSTANDALONE'
							                        },
							                        {
								                        field: 'OUTCOME',
								                        comparator: 'EQ',
								                        value: 'FAILED',
							                        }
						                        ]
					                        },
					                        {
						                        operator: 'OR',
						                        locked: false,
						                        rules: []
					                        }
				                        ]
			                        }"
											);
											break;
										case 6: //standalone test succeeded
											graph = JObject.Parse
											(
											   @"{
				                        operator: 'AND',
				                        groups: [
					                        {
						                        name: 'Event Filter',
						                        operator: 'AND',
						                        locked: true,
						                        collapsed: true,
						                        rules: [
							                        {
								                        field: 'EVENTGROUP',
								                        comparator: 'EQ',
								                        value: 'EXECUTION'
							                        },
							                        {
								                        field: 'EVENT',
								                        comparator: 'EQ',
								                        value: 'EXECUTIONFINISHED'
							                        },
							                        {
								                        field: 'EVENTSCOPE',
								                        comparator: 'EQ',
								                        value: 'TESTSTANDALONE'
							                        },
							                        {
								                        field: 'OUTCOME',
								                        comparator: 'EQ',
								                        value: 'SUCCESSFUL',
							                        }
						                        ]
					                        },
					                        {
						                        operator: 'OR',
						                        locked: false,
						                        rules: []
					                        }
				                        ]
			                        }"
											);
											break;
									}

									// Appends one EQ rule per id to the open OR group. That group
									// is groups[1] for templates 1, 2, 5 and 6, and groups[2] for
									// templates 3 and 4 because of their extra scope group.
									switch (alert.AlertTemplateId)
									{
										case 1:
										case 2:
											if
											(
												!String.IsNullOrEmpty(alert.Triggers.First().Suites)
											)
											{
												// Suites '4| 7' splits into '4' and ' 7', which trim
												// to '4' and '7' and add the rules SUITE EQ 4 and
												// SUITE EQ 7. An empty or non-numeric item, as in
												// '4||7', makes Int32.Parse throw.
												var suiteIds = alert.Triggers.First().Suites.Split('|').Select(s => s.Trim()).ToList();

												foreach (var suiteId in suiteIds.ToList())
												{
													var intSuiteId = Int32.Parse(suiteId);

													((JArray)((JArray)graph["groups"])[1]["rules"]).Add
													(
														new JObject
														(
															new JProperty("field", "SUITE"), 
															new JProperty("comparator", "EQ"), 
															new JProperty("value", intSuiteId)
														)
													);
												}										
											}
											break;
										case 3:
										case 4:
											if
											(
												!String.IsNullOrEmpty(alert.Triggers.First().Tests)
											)
											{
												// Same parsing as the suite list, but for test ids;
												// the list comes from the first trigger whichever
												// trigger is being migrated.
												var testIds = alert.Triggers.First().Tests.Split('|').Select(s => s.Trim()).ToList();

												foreach (var testId in testIds.ToList())
												{
													var intTestId = Int32.Parse(testId);

													((JArray)((JArray)graph["groups"])[2]["rules"]).Add
													(
														new JObject
														(
															new JProperty("field", "TEST"),
															new JProperty("comparator", "EQ"),
															new JProperty("value", intTestId)
														)
													);
												}
											}
											break;
										case 5:
										case 6:
											if
											(
												!String.IsNullOrEmpty(alert.Triggers.First().Tests)
											)
											{
												// Standalone templates have no scope group, so their
												// ids go to groups[1] like the suite templates.
												var testIds = alert.Triggers.First().Tests.Split('|').Select(s => s.Trim()).ToList();

												foreach (var testId in testIds.ToList())
												{
													var intTestId = Int32.Parse(testId);

													((JArray)((JArray)graph["groups"])[1]["rules"]).Add
													(
														new JObject
														(
															new JProperty("field", "TEST"),
															new JProperty("comparator", "EQ"),
															new JProperty("value", intTestId)
														)
													);
												}
											}
											break;
									}

									// JToken.ToString() writes indented JSON. The script is not
									// built here; loadAllAlertsAsync builds it later from this
									// graph.
									trigger.Graph = graph.ToString();

#pragma warning restore CS0612 // Type or member is obsolete
								}
								catch (Exception exTrigger)
								{
									// Rethrowing instead of skipping means one bad trigger aborts
									// its alert and, through the outer catches, the migration of
									// all remaining alerts.
									throw new Exception($"An unhandled exception occured while building the graph for trigger {trigger.AlertTriggerId}!", exTrigger);
								}
							}

							// Changes are saved per alert, so alerts migrated before a failure
							// keep their graphs in the database.
							await domainContext.SaveChangesAsync();
						}
						catch (Exception exAlert)
						{
							throw new Exception($"An unhandled exception occured while building graphs for the alert {alert.AlertId}!", exAlert);
						}
					}
				}
				catch (Exception ex)
				{
					throw new Exception("An exception occured while migrating old alerts!", ex);
				}
			}
		}

		/// <summary>
		/// Reads all non-deleted, active alerts, regenerates the scripts of non-customized triggers
		/// from their graphs and saves them. It then replaces the contents of compiledAlerts with
		/// one script object per trigger. Runs at Initialize and on every AlertCreated,
		/// AlertChanged or AlertDeleted message. Inactive alerts are never put into compiledAlerts,
		/// so they are never evaluated.
		/// </summary>
		private async Task loadAllAlertsAsync()
		{
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				try
				{
					var domainContext = innerLifetimeScope.Resolve<DomainContext>();

					var alerts = await domainContext.Alerts
						.Include(a => a.Triggers)
						.Include(a => a.Handlers)
						.Where(a => !a.IsDeleted && a.IsActive)
						.ToListAsync();

					// rebuild the scripts of all non-customized alert triggers based on their graphs.
					var alertScriptBuilder = innerLifetimeScope.Resolve<AlertScriptBuilder>();

					foreach (var alert in alerts)
					{
						foreach (var trigger in alert.Triggers.Where(t => !t.IsCustomized))
						{
							// Customized triggers keep their stored script; for the rest the graph
							// is the source and any stored script is overwritten.
							trigger.Script = alertScriptBuilder.BuildTriggerScriptBasedOnGraph(trigger);
						}
					}

					// Persisting the regenerated scripts keeps the database in line with what gets
					// compiled below.
					await domainContext.SaveChangesAsync();

					// Create script options containing references to all used assemblies
					var scriptOptions = ScriptOptions.Default
						.WithImports
						(
							"System",
							"System.Collections",
							"System.Collections.Generic",
							"System.Linq",
							"VELVERO.BrameLia.Server.Engine.Alerts"
						)
						.WithReferences
						(
							typeof(Startup).Assembly,
							typeof(DomainContext).Assembly
						);

					// Precompile all alert scripts to prepare them for later processing
					compiledAlerts.Clear();

					// Clear has already run, so messages processed while this loop runs see only
					// the alerts re-added so far.
					alerts.ForEach
					(
						alert =>
						{
							var compiledAlert = new CompiledAlert
							{
								Alert = alert,
								CompiledTriggerScripts = new List<CompiledTriggerScript>()
							};

							foreach(var trigger in alert.Triggers)
							{
								// CSharpScript.Create only builds the script object, and Roslyn
								// compiles it on first run. A compile error in a trigger script
								// therefore surfaces during event evaluation, where
								// processMessageAsync logs it for that alert.
								var compiledScript = CSharpScript.Create(trigger.Script, scriptOptions, typeof(AlertScriptGlobals));

								var compiledTriggerScript = new CompiledTriggerScript
								{
									Script = compiledScript,
									Trigger = trigger
								};

								compiledAlert.CompiledTriggerScripts.Add(compiledTriggerScript);
							}

							// Keys are database primary keys, so each AlertId is added once; the
							// bool result is not checked.
							compiledAlerts.TryAdd(alert.AlertId, compiledAlert);
						}
					);
				}
				catch (Exception ex)
				{
					// Wraps any failure. During Initialize it ends startup, and during a reload
					// processAlert* logs it. A failure after Clear leaves compiledAlerts holding
					// only the alerts added before it.
					throw new Exception("An exception occured while loading the alerts!", ex);
				}
			}
		}
		/// <summary>
		/// Starts the consumer threads as background threads, so they do not keep the process alive
		/// at shutdown; their names run from 'Alerts-Action-Processor-#1' upward.
		/// </summary>
		private void initializeActionQueue()
		{
			for (var i = 0; i < numThreadsActionQueue; i++)
			{
				var t = new Thread(ActionQueueProcessor);

				t.IsBackground = true;
				t.Name = $"Alerts-Action-Processor-#{i + 1}";
				t.Start();
			}
		}

		/// <summary>
		/// Builds one EventContext per message and reuses it for every alert. For each alert that a
		/// trigger matches, it queues one AlertAction per handler. An alert with two handlers whose
		/// second of three triggers returns true queues two actions carrying the second trigger's
		/// id, and the third trigger never runs. A failing alert is logged and skipped. A failure
		/// outside the per-alert try, such as in building the context, ends processing of this
		/// message.
		/// </summary>
		private async Task processMessageAsync(MessageBase message)
		{
			try
			{
				using (var processingLifetimeScope = lifetimeScope.BeginLifetimeScope())
				{
					var eventContextFactory = processingLifetimeScope.Resolve<EventContextFactory>();
					var alertHandlerImplementationFactory = processingLifetimeScope.Resolve<AlertHandlerImplementationFactory>();
					var eventContext = await eventContextFactory.Build(message);

					foreach (var compiledAlert in compiledAlerts.Values)
					{
						AlertTrigger trigger;
						try
						{
							// Any exception from script evaluation, including compile errors and
							// cancellation, is confined to this alert.
							trigger = await isAlertTriggeredAsync(compiledAlert, eventContext);
						}
						catch (Exception ex)
						{
							logger.Error(ex, "An exception occured while evaluating the triggers of the alert {AlertId}.", compiledAlert.Alert.AlertId);
							continue;
						}

						if (trigger != null)
						{
							foreach (var handler in compiledAlert.Alert.Handlers)
							{
								// Each action gets its own Guid, used in log messages and by the
								// action log service. Alert, handler and trigger are stored by id,
								// so the consumer reloads the current rows.
								var action = new AlertAction
								{
									AlertActionId = Guid.NewGuid(),
									AlertId = compiledAlert.Alert.AlertId,
									AlertHandlerId = handler.AlertHandlerId,
									AlertTriggerId = trigger.AlertTriggerId,
									EventContext = eventContext
								};

								EnqueueAction(action);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An exception occured during the Event-processing in the AlertEngine.");
			}
		}

		/// <summary>
		/// Runs the alert's triggers in list order with one shared globals object and returns the
		/// first trigger whose script yields true, or null when none does. A script that reports an
		/// exception or returns anything but a bool fails the whole alert with
		/// ScriptErrorException; a script evaluating to 1 + 1, for example, returns an int and is
		/// rejected.
		/// </summary>
		private async Task<AlertTrigger> isAlertTriggeredAsync(
			CompiledAlert compiledAlert,
			EventContext eventContext)
		{
			var globals = new AlertScriptGlobals(eventContext);

			foreach (var compiledTriggerScript in compiledAlert.CompiledTriggerScripts)
			{
				// The engine's token lets Dispose cancel a long-running script.
				var triggerResult = await compiledTriggerScript.Script.RunAsync(globals, cancellationTokenSource.Token);

				if (triggerResult.Exception != null)
					throw new ScriptErrorException(triggerResult.Exception);

				if (!(triggerResult.ReturnValue is bool))
					throw new ScriptErrorException();

				if ((bool)triggerResult.ReturnValue)
					return compiledTriggerScript.Trigger;
			}

			return null;
		}

		/// <summary>
		/// Reloads everything; the message's AlertId appears only in the log entry written when the
		/// reload fails.
		/// </summary>
		private async Task processAlertCreated(AlertCreated message)
		{
			try
			{
				await loadAllAlertsAsync();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An exception occured while reloading the alerts after a change of the alert {AlertId}.", message.AlertId);
			}
		}

		/// <summary>
		/// Same full reload as for created alerts, so an edited script or a deactivated alert takes
		/// effect for the next message.
		/// </summary>
		private async Task processAlertChange(AlertChanged message)
		{
			try
			{
				await loadAllAlertsAsync();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An exception occured while reloading the alerts after a change of the alert {AlertId}.", message.AlertId);
			}
		}

		/// <summary>
		/// After the reload the deleted alert is no longer in compiledAlerts; the consumer drops
		/// actions already queued for it when FindAsync returns null.
		/// </summary>
		private async Task processAlertDeleted(AlertDeleted message)
		{
			try
			{
				await loadAllAlertsAsync();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An exception occured while reloading the alerts after a change of the alert {AlertId}.", message.AlertId);
			}
		}

		/// <summary>
		/// Consumer loop: GetConsumingEnumerable blocks until an action arrives and ends after
		/// CompleteAdding once the queue is drained. Each action is handled in its own scope with
		/// entities reloaded by id. It is gated by the license feature its handler implementation
		/// requires and runs to completion before the next one starts.
		/// </summary>
		private async void ActionQueueProcessor()
		{
			logger.Debug($"Starting Alerts-Action-Processor (Thread:{{ThreadName}})", Thread.CurrentThread.Name);

			foreach (var action in actions.GetConsumingEnumerable())
			{
				logger.Debug($"Processing alert action (AlertActionId:{{AlertActionId}}, AlertId:{{AlertId}}, Thread:{{ThreadName}})", action.AlertActionId, action.AlertId, Thread.CurrentThread.Name);

				using (var processingLifetimeScope = lifetimeScope.BeginLifetimeScope())
				{
					var alertHandlerImplementationFactory = processingLifetimeScope.Resolve<AlertHandlerImplementationFactory>();
					var domainContext = processingLifetimeScope.Resolve<DomainContext>();
					var licensingContext = processingLifetimeScope.Resolve<ILicensingContext>();
					var alertActionLogService = processingLifetimeScope.Resolve<IAlertActionLogService>();

					// FindAsync returns null when no row has that key. An alert or handler deleted
					// after the action was queued is therefore skipped without a log entry. The
					// trigger is not checked and may be passed on as null.
					var alert = await domainContext.Alerts.FindAsync(action.AlertId);
					var alertHandler = await domainContext.AlertHandlers.FindAsync(action.AlertHandlerId);
					var alertTrigger = await domainContext.AlertTriggers.FindAsync(action.AlertTriggerId);
					if (alert == null || alertHandler == null)
						continue;

					// The implementation is chosen from the stored handler row and declares the
					// license feature it needs.
					var alertHandlerImplementation = alertHandlerImplementationFactory.Get(alertHandler);
					var allowed = true;

					// WebhookAlerts needs exactly that feature. EmailDelivery is covered by
					// EmailDelivery, Alerting or TestManagement, Alerting by Alerting or
					// TestManagement, and TestManagement only by itself. Any other required
					// feature is allowed. CreateAlertAsync and UpdateAlertAsync repeat this table,
					// so a change here must be made there too.
					switch (alertHandlerImplementation.RequiredFeature)
					{
						case Feature.WebhookAlerts:
							allowed = licensingContext.IsFeatureAvailable(Feature.WebhookAlerts);
							break;
						case Feature.EmailDelivery:
							allowed = 
							(		licensingContext.IsFeatureAvailable(Feature.EmailDelivery) || 
									licensingContext.IsFeatureAvailable(Feature.Alerting) || 
									licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.Alerting:
							allowed = 
							(
								licensingContext.IsFeatureAvailable(Feature.Alerting) || 
								licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.TestManagement:
							allowed = licensingContext.IsFeatureAvailable(Feature.TestManagement);
							break;
					}

					if (!allowed)
					{
						// Unlicensed actions are recorded as PermanentlyFailed in the action log
						// and not retried here; the loop moves on.
						await alertActionLogService.LogFailureAsync(null, new Exception($"The alert cannot be processed as the '{alertHandlerImplementation.RequiredFeature}' feature is not licensed!"), action.AlertActionId, alertHandlerImplementation.GetType(), AlertActionStates.PermanentlyFailed);

						logger.Warning($"Alert action cannot be processed, as there is no '{{RequiredFeature}}' license for the alert-handler '{{AlertHandlerType}}' (AlertActionId:{{AlertActionId}}, AlertId:{{AlertId}}, Thread:{{ThreadName}})", alertHandlerImplementation.RequiredFeature, alertHandler.HandlerType, action.AlertActionId, action.AlertId, Thread.CurrentThread.Name);

						continue;
					}

					try
					{
						// Wait keeps the actions strictly one at a time. A failure arrives as an
						// AggregateException, is logged below and does not stop the loop.
						alertHandlerImplementation
							.AlertAsync(action.AlertActionId, alert, alertHandler, alertTrigger, action.EventContext, cancellationTokenSource.Token)
							.Wait();

						logger.Debug($"Done processing alert action (AlertActionId:{{AlertActionId}}, AlertId:{{AlertId}}, Thread:{{ThreadName}})", action.AlertActionId, action.AlertId, Thread.CurrentThread.Name);
					}
					catch (Exception ex)
					{
						logger.Error(ex, $"An exception occured while processing alert action (AlertActionId:{{AlertActionId}}, AlertId:{{AlertId}}, Thread:{{ThreadName}})", action.AlertActionId, action.AlertId, Thread.CurrentThread.Name);
					}
					
					// After Dispose the loop returns and leaves anything still queued unprocessed;
					// the shutdown log line below is then skipped.
					if (cancellationTokenSource.IsCancellationRequested)
						return;

					// Pauses 10 milliseconds between actions.
					Thread.Sleep(10);
				}
			}

			logger.Debug($"Shut down Alerts-Action-Processor (Thread:{{ThreadName}})", Thread.CurrentThread.Name);
		}

		/// <summary>
		/// Once Dispose has called CompleteAdding, Add would throw InvalidOperationException, so
		/// new actions are dropped instead.
		/// </summary>
		private void EnqueueAction(AlertAction action)
		{
			if (actions.IsAddingCompleted)
			{
				// The application seems to be shut down. We can't process any more alert actions 
				// at this point.
			}
			else
			{
				actions.Add(action);
			}
		}

        /// <summary>
        /// Returns the built-in trigger templates, each pairing a script with the graph that
        /// describes the same condition. The list and its JObjects are created anew on every call,
        /// so a caller such as CreateWebhookAlertAsync can store or change a template graph without
        /// affecting later calls.
        /// </summary>
        public Task<List<AlertTriggerTemplate>> GetAlertTriggerTemplatesAsync()
        {
			// Task.FromResult completes at once. Templates with an open OR group carry a SUITE or
			// TEST EQ rule without a value, to be filled with an id.
			return Task.FromResult(new List<AlertTriggerTemplate>(new[]
			{
				new AlertTriggerTemplate
				{
					// The empty template has no script text and a single AND group without rules.
					Id = "empty",
					Name = "AE_TMPL_EMPTY_TITLE",
					Description = "AE_TMPL_EMPTY_DESCRIPTION",
					Category = "common",
					Script = "",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
						@"
                        {
							operator: 'AND',
							groups: [
								{
									operator: 'AND',
									rules: [
									]
								}
							]
						}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "testsuite-started",
					Name = "AE_TMPL_TESTSUITESTARTED_TITLE",
					Description = "AE_TMPL_TESTSUITESTARTED_DESCRIPTION",
					Category = "testsuite",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionStarted) && (EventScope == EventScopes.Suite)",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONSTARTED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'SUITE'
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "testsuite-finished",
					Name = "AE_TMPL_TESTSUITEFINISHED_TITLE",
					Description = "AE_TMPL_TESTSUITEFINISHED_DESCRIPTION",
					Category = "testsuite",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.Suite)",
                    IsCustomized = false,					
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'SUITE'
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "testsuite-failed",
					Name = "AE_TMPL_TESTSUITEFAILED_TITLE",
					Description = "AE_TMPL_TESTSUITEFAILED_DESCRIPTION",
					Category = "testsuite",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.Suite) && (Failed)",
                    IsCustomized = false,					
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'SUITE'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'FAILED',
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'SUITE',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "testsuite-successful",
					Name = "AE_TMPL_TESTSUITESUCCESSFUL_TITLE",
					Description = "AE_TMPL_TESTSUITESUCCESSFUL_DESCRIPTION",
					Category = "testsuite",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.Suite) && (Successful)",
                    IsCustomized = false,					
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'SUITE'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'SUCCESSFUL',
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'SUITE',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "test-failed",
					Name = "AE_TMPL_TESTFAILED_TITLE",
					Description = "AE_TMPL_TESTFAILED_DESCRIPTION",
					Category = "test",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.TestInSuite || EventScope == EventScopes.TestStandalone) && (Failed)",
                    IsCustomized = false,					
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'FAILED',
									}
								]
							},
							{
								name: 'Execution Scope Filter',
								operator: 'OR',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTINSUITE'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTSTANDALONE'
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'TEST',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "test-failed-standalone",
					Name = "AE_TMPL_TESTFAILEDSTANDALONE_TITLE",
					Description = "AE_TMPL_TESTFAILEDSTANDALONE_DESCRIPTION",
					Category = "test",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.TestStandalone) && (Failed)",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTSTANDALONE'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'FAILED',
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'TEST',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "test-succeeded",
					Name = "AE_TMPL_TESTSUCCESSFUL_TITLE",
					Description = "AE_TMPL_TESTSUCCESSFUL_DESCRIPTION",
					Category = "test",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.TestInSuite || EventScope == EventScopes.TestStandalone) && (Successful)",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'SUCCESSFUL',
									}
								]
							},
							{
								name: 'Execution Scope Filter',
								operator: 'OR',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTINSUITE'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTSTANDALONE'
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'TEST',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "test-succeeded-standalone",
					Name = "AE_TMPL_TESTSUCCESSFULSTANDALONE_TITLE",
					Description = "AE_TMPL_TESTSUCCESSFULSTANDALONE_DESCRIPTION",
					Category = "test",
					Script = "(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.TestStandalone) && (Successful)",
                    IsCustomized = false,					
					Graph = JObject.Parse
					(
						@"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'EXECUTION'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'EXECUTIONFINISHED'
									},
									{
										field: 'EVENTSCOPE',
										comparator: 'EQ',
										value: 'TESTSTANDALONE'
									},
									{
										field: 'OUTCOME',
										comparator: 'EQ',
										value: 'SUCCESSFUL',
									}
								]
							},
							{
								operator: 'OR',
								locked: false,
								rules: [
									{
										field: 'TEST',
										comparator: 'EQ',
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "issue-created",
					Name = "AE_TMPL_ISSUECREATED_TITLE",
					Description = "AE_TMPL_ISSUECREATED_DESCRIPTION",
					Category = "issue",
					Script = "(EventGroup == EventGroups.Issues) && (Event == Events.Created)",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'ISSUES'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'CREATED'
									}
								]
							}
						]
					}"
					)
				},
				new AlertTriggerTemplate
				{
					Id = "issue-modified",
					Name = "AE_TMPL_ISSUEMODIFIED_TITLE",
					Description = "AE_TMPL_ISSUEMODIFIED_DESCRIPTION",
					Category = "issue",
					Script = "(EventGroup == EventGroups.Issues) && (Event == Events.Modified)",
                    IsCustomized = false,
					Graph = JObject.Parse
					(
					   @"{
						operator: 'AND',
						groups: [
							{
								name: 'Event Filter',
								operator: 'AND',
								locked: true,
								collapsed: true,
								rules: [
									{
										field: 'EVENTGROUP',
										comparator: 'EQ',
										value: 'ISSUES'
									},
									{
										field: 'EVENT',
										comparator: 'EQ',
										value: 'MODIFIED'
									}
								]
							}
						]
					}"
					)
				},
			}));
        }

        /// <summary>
        /// Returns non-deleted alerts, whether active or not. Handlers and Triggers are loaded only
        /// when includeDetails is true. The query runs in a child scope that ends when this method
        /// returns.
        /// </summary>
        public async Task<IList<Domain.Alert>> GetAllAlertsAsync(bool includeDetails)
		{
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
			    var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				if (includeDetails)
				{
					return await domainContext.Alerts
						.Include(a => a.Handlers)
						.Include(a => a.Triggers)
						.Where(a => !a.IsDeleted)
						.ToListAsync();
				}
				else
				{
					return await domainContext.Alerts
						.Where(a => !a.IsDeleted)
						.ToListAsync();
				}
            }
        }

        /// <summary>
        /// Unlike GetAllAlertsAsync, this does not filter on IsDeleted, so a soft-deleted alert is
        /// still returned; the result is null when no alert has that id. UpdateAlertAsync and
        /// DeleteAlertAsync call it, so they receive an entity loaded through this method's own
        /// context, not theirs.
        /// </summary>
        public async Task<Domain.Alert> GetAlertByIdAsync(int alertId)
        {
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
			    var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				return await domainContext.Alerts
					.Include(a => a.Handlers)
					.Include(a => a.Triggers)
					.Where(a => a.AlertId.Equals(alertId))
					.FirstOrDefaultAsync();
			}
        }

        /// <summary>
        /// Validates and saves a new alert. It rebuilds the scripts of non-customized triggers and
        /// checks every handler's license feature and validation. Only then does it add the alert
        /// with its handlers and triggers. Any rejection throws before AddAsync, so nothing is
        /// stored. After saving, AlertCreated makes the engine reload, and the new alert is
        /// compiled if it is active.
        /// </summary>
        public async Task<Domain.Alert> CreateAlertAsync(Domain.Alert alert, CancellationToken cancellationToken)
        {
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var scriptBuilder = innerLifetimeScope.Resolve<AlertScriptBuilder>();
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();
				var licensingContext = innerLifetimeScope.Resolve<ILicensingContext>();

				// guard
				alert.AlertId = 0;

				// set the alert trigger scripts
				alert.Triggers.Where(t => !t.IsCustomized).ToList().ForEach
				(
					t =>
					{
						// Same script generation as during loading, so the stored script already
						// matches what a reload would produce.
						t.Script = scriptBuilder.BuildTriggerScriptBasedOnGraph(t);
					}
				);

                foreach (var handler in alert.Handlers)
				{
					var handlerImplementation = innerLifetimeScope.Resolve<AlertHandlerImplementationFactory>().Get(handler);

					// check licensing
					var allowed = true;

					// Same feature table as ActionQueueProcessor; here a missing license rejects
					// the whole alert with NotLicensedException.
					switch (handlerImplementation.RequiredFeature)
					{
						case Feature.WebhookAlerts:
							allowed = licensingContext.IsFeatureAvailable(Feature.WebhookAlerts);
							break;
						case Feature.EmailDelivery:
							allowed =
							(
									licensingContext.IsFeatureAvailable(Feature.EmailDelivery) ||
									licensingContext.IsFeatureAvailable(Feature.Alerting) ||
									licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.Alerting:
							allowed =
							(
								licensingContext.IsFeatureAvailable(Feature.Alerting) ||
								licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.TestManagement:
							allowed = licensingContext.IsFeatureAvailable(Feature.TestManagement);
							break;
					}

					if (!allowed)
					{
						logger.Warning($"Alert cannot be created, as there is no '{{RequiredFeature}}' license for the alert-handler '{{AlertHandlerType}}'!", handlerImplementation.RequiredFeature, handler.HandlerType);

						throw new NotLicensedException(NotLicensedScopeType.Feature, handlerImplementation.RequiredFeature);
					}

					// Each handler validates against the first trigger only; an alert with no
					// triggers makes First() throw InvalidOperationException.
					var validationResult = await handlerImplementation.ValidateAsync(alert, handler, alert.Triggers.First(), cancellationToken);

					// Only an Invalid result rejects the alert; the validation exception and
					// payload, when present, travel inside the ValidationException.
					if (validationResult.Result == AlertHandlerValidationResults.Invalid)
					{
						if (validationResult.Exception != null)
							throw new Common.Exceptions.ValidationException("Error when validating the alert-handler!", validationResult.Exception, validationResult.Payload);
						else
							throw new Common.Exceptions.ValidationException("Error when validating the alert-handler!");
					}
				}

				// AddAsync starts tracking the alert together with its reachable handlers and
				// triggers as new entities.
				await domainContext.AddAsync(alert);
				// After saving, alert.AlertId holds the key the database assigned, which the
				// AlertCreated message and the returned object carry.
				await domainContext.SaveChangesAsync();

				// notify others about changes
				messenger.Send(new AlertCreated() { AlertId = alert.AlertId });

				return alert;
			}
        }

		/// <summary>
		/// Creates a new alert with one webhook alert-handler.
		/// </summary>
		/// <param name="name">The name of the alert.</param>
		/// <param name="description">The description of the alert.</param>
		/// <param name="handlerIdentifier">
		/// An identifier for the alert-handler this alert should use. 
		/// </param>
		/// <param name="triggerTemplate">
		/// An id for an alert-trigger-template. 
		/// This parameter will be used only if the parameter 'triggerGraph' isn't set.
		/// </param>
		/// <param name="triggerGraph">
		/// A specific trigger-graph. If this parameter is set, the parameter 'triggerTemplate'
		/// won't be used.
		/// </param>
		/// <param name="webhookUrl">
		/// The webhook-url for the new alert-handler.
		/// </param>
		/// <param name="webhookMethod">
		/// The webhook-method the new alert-handler should use to call the webhook-url. 
		/// </param>
		/// <returns>
		/// The new alert.
		/// </returns>
		public async Task<Domain.Alert> CreateWebhookAlertAsync(string name, string description, string handlerIdentifier, string triggerTemplate, JObject triggerGraph, string webhookUrl, string webhookMethod, CancellationToken cancellationToken)
        {
			// This scope only resolves the handler factory; saving, licensing and validation
			// happen in CreateAlertAsync, which opens its own scope.
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				// get/build raw trigger graph
				if(triggerGraph == null)
				{
					var alertTriggerTemplates = await GetAlertTriggerTemplatesAsync();
					// Ids match ignoring case, so 'Test-Failed' selects 'test-failed'; a null or
					// unknown id gives null and then a NotExistsException. The built-in ids are
					// distinct, so SingleOrDefault never sees two matches.
					var alertTriggerTemplate = alertTriggerTemplates.SingleOrDefault(tmpl => tmpl.Id.Equals(triggerTemplate, StringComparison.OrdinalIgnoreCase));

					if (alertTriggerTemplate == null)
					{
						throw new NotExistsException($"An alertTriggerTemplate with the id '{triggerTemplate}' doesn't exist!");
					}

					// The template graph is stored as is, including any open rule without a value.
					triggerGraph = alertTriggerTemplate.Graph;
				}

				// IsCustomized is false, so CreateAlertAsync builds the trigger script from this
				// graph.
				var alertTrigger = new AlertTrigger
				{
					Graph = triggerGraph.ToString(),
					IsCustomized = false
				};

				// get the implementation for the desired handler
				var alertHandlerImplementationFactory = innerLifetimeScope.Resolve<Handlers.AlertHandlerImplementationFactory>();
				// The identifier is mapped to a handler type, and the type's full name is stored
				// on the handler row.
				var handlerType = alertHandlerImplementationFactory.GetHandlerTypeByIdentifier(handlerIdentifier);

				var alertHandler = new AlertHandler
				{
					HandlerType = handlerType.FullName
				};

				// Handler settings are stored as string properties; the timeout is written as the
				// text '30'.
				alertHandler.SetProperty("Url", webhookUrl);
				alertHandler.SetProperty("Method", webhookMethod);
				alertHandler.SetProperty("Timeout", "30");

				// IsActive is true, so the reload triggered by AlertCreated compiles this alert.
				var alert = new Domain.Alert
				{
					Name = name,
					Description = description,
					CreatedAt = DateTime.UtcNow,
					IsActive = true,
					IsDeleted = false,
					Handlers = new[] { alertHandler },
					Triggers = new[] { alertTrigger }
				};

				alert = await CreateAlertAsync(alert, cancellationToken);

				return alert;
			}
        }

        /// <summary>
        /// Replaces an existing alert with the given object graph. It rebuilds scripts, applies the
        /// same license and validation checks as creation and marks the alert for update. It then
        /// deletes handlers and triggers that exist in the database but are missing from the
        /// incoming lists. AlertChanged then reloads the engine.
        /// </summary>
        public async Task<Domain.Alert> UpdateAlertAsync(Domain.Alert alert, CancellationToken cancellationToken)
        {
			if (alert.AlertId == 0)
			{
				throw new Exception("Cannot update the alert, because it needs an AlertId!");
			}

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				// Loaded through GetAlertByIdAsync's own context before any change, to compare old
				// and new child ids. If no alert has this id, it is null and reading its Handlers
				// below throws NullReferenceException.
				var currentAlert = await GetAlertByIdAsync(alert.AlertId);

				var scriptBuilder = innerLifetimeScope.Resolve<AlertScriptBuilder>();
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();
				var licensingContext = innerLifetimeScope.Resolve<ILicensingContext>();
				
				// set the alert trigger scripts
				alert.Triggers.Where(t => !t.IsCustomized).ToList().ForEach
				(
					t =>
					{
						t.Script = scriptBuilder.BuildTriggerScriptBasedOnGraph(t);
					}
				);

                foreach (var handler in alert.Handlers)
				{
					var handlerImplementation = innerLifetimeScope.Resolve<AlertHandlerImplementationFactory>().Get(handler);
					
					// check licensing
					var allowed = true;

					switch (handlerImplementation.RequiredFeature)
					{
						case Feature.WebhookAlerts:
							allowed = licensingContext.IsFeatureAvailable(Feature.WebhookAlerts);
							break;
						case Feature.EmailDelivery:
							allowed =
							(
									licensingContext.IsFeatureAvailable(Feature.EmailDelivery) ||
									licensingContext.IsFeatureAvailable(Feature.Alerting) ||
									licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.Alerting:
							allowed =
							(
								licensingContext.IsFeatureAvailable(Feature.Alerting) ||
								licensingContext.IsFeatureAvailable(Feature.TestManagement)
							);
							break;
						case Feature.TestManagement:
							allowed = licensingContext.IsFeatureAvailable(Feature.TestManagement);
							break;
					}

					if (!allowed)
					{
						logger.Warning($"Alert cannot be created, as there is no '{{RequiredFeature}}' license for the alert-handler '{{AlertHandlerType}}'!", handlerImplementation.RequiredFeature, handler.HandlerType);

						throw new NotLicensedException(NotLicensedScopeType.Feature, handlerImplementation.RequiredFeature);
					}

					var validationResult = await handlerImplementation.ValidateAsync(alert, handler, alert.Triggers.First(), cancellationToken);

					if (validationResult.Result == AlertHandlerValidationResults.Invalid)
					{
						if (validationResult.Exception != null)
							throw new Common.Exceptions.ValidationException("Error when validating the alert-handler!", validationResult.Exception, validationResult.Payload);
						else
							throw new Common.Exceptions.ValidationException("Error when validating the alert-handler!");
					}
				}

				// Update attaches the incoming alert graph for saving: entities with key values
				// set are marked Modified, and entities whose generated key is unset are marked
				// Added.
				domainContext.Update(alert);

				// remove alert handlers
				var alertHandlerIdsToRemove = currentAlert.Handlers.Select(h => h.AlertHandlerId).ToList().Except(alert.Handlers.Select(h => h.AlertHandlerId).ToList()).ToList();
				var alertHandlersToRemove = currentAlert.Handlers.Where(h => alertHandlerIdsToRemove.Contains(h.AlertHandlerId)).ToList();

				// These rows come from another context, so RemoveRange attaches them here in the
				// Deleted state.
				domainContext.RemoveRange(alertHandlersToRemove);

				// remove alert triggers
				var alertTriggerIdsToRemove = currentAlert.Triggers.Select(h => h.AlertTriggerId).ToList().Except(alert.Triggers.Select(h => h.AlertTriggerId).ToList()).ToList();
				var alertTriggersToRemove = currentAlert.Triggers.Where(h => alertTriggerIdsToRemove.Contains(h.AlertTriggerId)).ToList();

				domainContext.RemoveRange(alertTriggersToRemove);

				// One SaveChangesAsync commits the updates, additions and removals together.
				await domainContext.SaveChangesAsync();

				// notify others about changes
				messenger.Send(new AlertChanged() { AlertId = alert.AlertId });

				return alert;
			}
        }

        /// <summary>
        /// Removes the alert row itself rather than setting IsDeleted. Remove attaches the entity
        /// from GetAlertByIdAsync as Deleted, and an unknown id gives null, on which Remove throws
        /// ArgumentNullException. AlertDeleted then makes the engine reload without the alert.
        /// </summary>
        public async Task DeleteAlertAsync(int alertId)
        {
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
			    var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var alert = await GetAlertByIdAsync(alertId);

				domainContext.Remove(alert);

				await domainContext.SaveChangesAsync();

				// notify others about changes
				messenger.Send(new AlertDeleted() { AlertId = alertId });
			}
        }
    }
}
