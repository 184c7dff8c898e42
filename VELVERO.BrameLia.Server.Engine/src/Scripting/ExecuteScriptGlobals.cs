using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    public class ExecuteSuiteScriptGlobals : ExecuteScriptGlobalBase
    {
    }

    public class ExecuteTestScriptGlobals : ExecuteScriptGlobalBase
    {
    }

    public abstract class ExecuteScriptGlobalBase
    {
        public ExecuteScriptGlobalBase()
        {
            var defaultError = "This method is not implemented by design!";

            //Configuration
            Configure = a => throw new NotImplementedException(defaultError);

            //Context
            GetSnippet = a => throw new NotImplementedException(defaultError);
            ReplacePlaceholder = (a, b, c) => throw new NotImplementedException(defaultError);
            QueryValue = (a, b) => throw new NotImplementedException(defaultError);
            QueryList = (a, b) => throw new NotImplementedException(defaultError);
            QueryTable = (a, b) => throw new NotImplementedException(defaultError);
            ExecuteCommand = (a, b) => throw new NotImplementedException(defaultError);

            //Suites
            ExecuteTestsByIds = a => throw new NotImplementedException(defaultError);
            ExecuteTestsByIdsAsync = (a, b) => throw new NotImplementedException(defaultError);
            ExecuteTests = a => throw new NotImplementedException(defaultError);
            ExecuteTestsAsync = (a, b) => throw new NotImplementedException(defaultError);
            ExecuteActiveTests = () => throw new NotImplementedException(defaultError);
            ExecuteActiveTestsAsync = a => throw new NotImplementedException(defaultError);
            ExecuteTestsByTag = a => throw new NotImplementedException(defaultError);
            ExecuteTestsByTagAsync = (a, b) => throw new NotImplementedException(defaultError);
            GetTestIdsByTag = a => throw new NotImplementedException(defaultError);

            //Parameters
            SetParameter = (a, b) => throw new NotImplementedException(defaultError);
            GetParameter = a => throw new NotImplementedException(defaultError);
            GetParameterListItems = a => throw new NotImplementedException(defaultError);
            FilterParameterListById = (a, b) => throw new NotImplementedException(defaultError);
            FilterParameterListByIds = (a, b) => throw new NotImplementedException(defaultError);
            FilterParameterListByFieldValue = (a, b, c) => throw new NotImplementedException(defaultError);
            FilterParameterListByFieldValues = (a, b, c) => throw new NotImplementedException(defaultError);

            //Logging
            LogDebug = a => throw new NotImplementedException(defaultError);
            LogInfo = a => throw new NotImplementedException(defaultError);
            LogWarning = a => throw new NotImplementedException(defaultError);
            LogError = (a, b) => throw new NotImplementedException(defaultError);

            //Attachments
            AttachToTestResult = (a, b, c) => throw new NotImplementedException(defaultError);

            //Results
            ExecuteAsync = () => throw new NotImplementedException(defaultError);
            SetComment = a => throw new NotImplementedException(defaultError);
            SetIssueIdentifier = a => throw new NotImplementedException(defaultError);
            SetIssueTitle = a => throw new NotImplementedException(defaultError);
            SetIssueDescription = a => throw new NotImplementedException(defaultError);
            SetIssueAssignedTo = a => throw new NotImplementedException(defaultError);
            SetIssueOwnedBy = a => throw new NotImplementedException(defaultError);
        }

        /// <summary>
        /// Contains the execution context properties
        /// </summary>
        public ScriptContext Context { get; set; }

        /// <summary>
        /// An <see cref="Action"/> that provides a <see cref="ExecutionOptionsBuilder"/>
        /// as parameter. With the builder the execution can be configured.
        /// </summary>
        public Action<Action<ExecutionOptionsBuilder>> Configure { get; set; }

        /// <summary>
        /// A <see cref="Func{string,string}"/> that provides the SQL snippet value 
        /// for a provided snippe identifier.
        /// </summary>
        public Func<string, string> GetSnippet { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,T3,Tresult}"/> that provides the SQL with replaced 
        /// placeholders based on provided SQL and a parameter list.
        /// </summary>
        public Func<string, string, object, string> ReplacePlaceholder { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> that provides result value for 
        /// a provided connection name and SQL command.
        /// </summary>
        public Func<string, string, object> QueryValue { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> that provides result list for 
        /// a provided connection name and SQL command.
        /// </summary>
        public Func<string, string, IList<object>> QueryList { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> that provides a <see cref="DataTable"/> for 
        /// a provided connection name and SQL command.
        /// </summary>
        public Func<string, string, DataTable> QueryTable { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2}"/> that excecutes provided SQL command on 
        /// provided connection name.
        /// </summary>
        public Action<string, string> ExecuteCommand { get; set; }

        /// <summary>
        /// A <see cref="Func{List{int},SuiteResultSummary}"/> to execute tests with provided test identifiers.
        /// </summary>
        public Func<List<int>, SuiteResultSummary> ExecuteTestsByIds { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> to execute tests asynchron with provided 
        /// test identifiers and the parallel running degreeer of parallism.
        /// </summary>
        public Func<List<int>, int, Task<SuiteResultSummary>> ExecuteTestsByIdsAsync { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to execute tests with provided test params.
        /// </summary>
        public Func<List<Test>, SuiteResultSummary> ExecuteTests { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> to execute tests asynchron with provided 
        /// test params and the parallel running degree of parallism.
        /// </summary>
        public Func<List<Test>, int, Task<SuiteResultSummary>> ExecuteTestsAsync { get; set; }

        /// <summary>
        /// A <see cref="Func{TResult}"/> to execute the currently active tests.
        /// </summary>
        public Func<SuiteResultSummary> ExecuteActiveTests { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to execute the currently active tests asynchron
        /// with provided degree of parallism.
        /// </summary>
        public Func<int, Task<SuiteResultSummary>> ExecuteActiveTestsAsync { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to execute tests with provided tag.
        /// </summary>
        public Func<string, SuiteResultSummary> ExecuteTestsByTag { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,T2,TResult}"/> to execute tests asynchron with provided 
        /// tag and the parallel running degree of parallism.
        /// </summary>
        public Func<string, int, Task<SuiteResultSummary>> ExecuteTestsByTagAsync { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to get the identifiers of tests with provided tag.
        /// </summary>
        public Func<string, List<int>> GetTestIdsByTag { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2}"/> to set the parameter with the provided name and value.
        /// </summary>
        public Action<string, object> SetParameter { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to get the parameter value by the provided name.
        /// </summary>
        public Func<string, object> GetParameter { get; set; }

        /// <summary>
        /// A <see cref="Func{T1,TResult}"/> to get the parmeter list items by the provided list name.
        /// </summary>
        public Func<string, IList<ParameterListItem>> GetParameterListItems { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2}"/> to only filter the parameter list by the provided listName
        /// and id values.
        /// </summary>
        public Action<string, long> FilterParameterListById { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2}"/> to only filter the parameter list by the provided listName
        /// and ids values.
        /// </summary>
        public Action<string, long[]> FilterParameterListByIds { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2,T3}"/> to only filter the paramter list by the provided listName, 
        /// field and value.
        /// </summary>
        public Action<string, string, object> FilterParameterListByFieldValue { get; set; }

        /// <summary>
        /// An <see cref="Action{T1,T2,T3}"/> to only filter the parameter list by the provided listName,
        /// field and values.
        /// </summary>
        public Action<string, string, object[]> FilterParameterListByFieldValues { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to create log entries with Level 'Debug'.
        /// </summary>
        public Action<string> LogDebug { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to create log entries with Level 'Info'.
        /// </summary>
        public Action<string> LogInfo { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to create log entries with Level 'Warning'.
        /// </summary>
        public Action<string> LogWarning { get; set; }

        /// <summary>
        /// An <see cref="Action{T1, T2}"/> to create log entries with Level 'Error'.
        /// </summary>
        public Action<Exception, string> LogError { get; set; }

        /// <summary>
        /// An <see cref="Action{T1, T2, T3}"/> to attach the provided file content
        /// with the provided file name to the provided test result id.
        /// </summary>
        public Action<long, string, object> AttachToTestResult { get; set; }

        /// <summary>
        /// A <see cref="Func{TResult}"/> to execute the current test asynchron.
        /// </summary>
        public Func<Task<TestResultSummary>> ExecuteAsync { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided comment
        /// </summary>
        public Action<string> SetComment { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided issue identifier
        /// </summary>
        public Action<string> SetIssueIdentifier { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided issue title.
        /// </summary>
        public Action<string> SetIssueTitle { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided issue desctiption.
        /// </summary>
        public Action<string> SetIssueDescription { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided issue assigned to user.
        /// </summary>
        public Action<string> SetIssueAssignedTo { get; set; }

        /// <summary>
        /// An <see cref="Action{T1}"/> to set the provided issue owned by user.
        /// </summary>
        public Action<string> SetIssueOwnedBy { get; set; }

        public Test Test { get; set; }
    }
}
