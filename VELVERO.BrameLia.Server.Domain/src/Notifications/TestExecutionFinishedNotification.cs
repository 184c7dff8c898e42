/*
 * Reports the end of a test run as a dismissable notification, with one builder per outcome. Each
 * builder copies the test and run identifiers, sets TestResult to an upper-cased enum name and
 * leaves FinishedInstances at zero. Only BuildException fills ExceptionMessage, from the whole
 * chain of exceptions.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class TestExecutionFinishedNotification : TestExecutionNotification
    {
        public string TestResult { get; set; }
        public string ExceptionMessage { get; set; }
        public override bool Dismissable => true;
        /// <summary>
        /// No builder here sets this value, so it stays 0 unless a caller assigns it.
        /// </summary>
        public int FinishedInstances { get; set; }

        public TestExecutionFinishedNotification()
        {
        }
        public static TestExecutionFinishedNotification BuildSucceeded(Test test, Run run, Guid scopeId, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestExecutionFinishedNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                RunId = run.RunId,
                RunType = runType,
                ScopeId = scopeId,
                CommandId = commandId,
                TestResult = TestResultStatusEnum.Success.ToString().ToUpper()
            };
        }

        public static TestExecutionFinishedNotification BuildFailed(Test test, Run run, Guid scopeId, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestExecutionFinishedNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                RunId = run.RunId,
                RunType = runType,
                ScopeId = scopeId,
                CommandId = commandId,
                TestResult = TestResultStatusEnum.Failed.ToString().ToUpper()
            };
        }

        public static TestExecutionFinishedNotification BuildCanceled(Test test, Run run, Guid scopeId, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestExecutionFinishedNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                RunId = run.RunId,
                RunType = runType,
                ScopeId = scopeId,
                CommandId = commandId,
                TestResult = TestResultStatusEnum.Canceled.ToString().ToUpper()
            };
        }

        /// <summary>
        /// Reports the result as FAILED, the same as BuildFailed, and differs only by adding the
        /// exception text.
        /// </summary>
        public static TestExecutionFinishedNotification BuildException(Test test, Run run, Guid scopeId, string commandId, Exception exception)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            // A null exception leaves the message empty rather than null.
            var message = string.Empty;
            if (exception != null)
            {
                int count = 1;
                Exception ex = exception;
                // Walks the inner-exception chain and joins each message with CRLF. An
                // AggregateException adds no text and is replaced by its first inner exception, so
                // any further inner exceptions are dropped. For example, an AggregateException
                // holding an InvalidOperationException "A", whose inner exception is an
                // ArgumentException "B", gives "A\r\nB".
                while (ex != null)
                {
                    if (ex is AggregateException aggregateEx)
                    {
                        ex = aggregateEx.InnerExceptions[0];
                    }
                    else
                    {
                        // count starts at 1 and grows only when a message is added, so the
                        // separator goes before every message except the first.
                        if (count > 1)
                        {
                            message += "\r\n";
                        }
                        message += ex.Message;
                        count++;
                        ex = ex.InnerException;
                    }
                }
            }

            return new TestExecutionFinishedNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                RunId = run.RunId,
                RunType = runType,
                ScopeId = scopeId,
                CommandId = commandId,
                TestResult = TestResultStatusEnum.Failed.ToString().ToUpper(),
                ExceptionMessage = message
            };
        }
    }
}
