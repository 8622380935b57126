/*
 * Tests the per-thread correlation record that LogCorrelation hands out: how a session ID is
 * built, how user actions and request IDs stack, and how a record is made from a parent, the
 * environment or a legacy dotted ID. Records made from explicit parent values or from a legacy ID
 * are expected to be read-only and to ignore pushes and pops. Every test starts from a state that
 * Clean and ResetLogConfiguration have emptied, because the records and counters are process-wide
 * static state.
 */
using System;
using System.Threading;
using Xunit;

// The library keeps process-wide static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teamcenter.Logging.Tests
{
    public class LogCorrelationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and no
        /// record, session or counter carries over between them.
        /// </summary>
        public LogCorrelationTests()
        {
            LogCorrelation.Clean();
            TcSerilogManager.ResetLogConfiguration();
        }

        /// <summary>
        /// Runs the work on a fresh thread and waits for it; Join makes the captured result
        /// assigned before it is returned, so a test can compare a record made on another thread.
        /// </summary>
        internal static T OnNewThread<T>(Func<T> work)
        {
            T result = default(T);
            Thread thread = new Thread(() => result = work());
            thread.Start();
            thread.Join();
            return result;
        }

        [Fact]
        public void EachThreadGetsItsOwnRecordWithTheFirstSession()
        {
            LogCorrelation first = LogCorrelation.Create();
            Assert.Same(first, LogCorrelation.Get());
            // A second thread asking for its record gets a new object, yet it shares the session
            // that the first Create set up.
            LogCorrelation other = OnNewThread(() => LogCorrelation.Get());
            Assert.NotSame(first, other);
            Assert.Equal(first.SessionID, other.SessionID);
            first.SetUserAction("Nav");
            first.SetRequestID();
            // The text form is "- session - action - request -", and an empty field leaves only
            // its separators, as the other thread's record shows.
            Assert.Equal("- " + first.SessionID + " - Nav - " + first.RequestID + " -", first.ToString());
            Assert.Equal("- " + first.SessionID + " - - -", other.ToString());
        }

        [Fact]
        public void SessionSuffixIsCutToEightCharactersAndValidated()
        {
            string baseSession = LogCorrelation.Create().SessionID;
            // The suffix is appended to the plain session: "Worker123456" keeps its first eight
            // characters, "Worker12", while the shorter "a_1" is kept whole.
            Assert.Equal(baseSession + "Worker12", LogCorrelation.Create("Worker123456").SessionID);
            Assert.Equal(baseSession + "a_1", LogCorrelation.Create("a_1").SessionID);
            // A hyphen is not an accepted suffix character, so creation throws instead of cutting
            // or cleaning the text.
            Assert.Throws<ArgumentException>(() => LogCorrelation.Create("bad-one"));
        }

        [Fact]
        public void UserActionsAndRequestsPushAndPop()
        {
            LogCorrelation correlation = LogCorrelation.Create("Stack");
            correlation.SetUserAction("Outer");
            correlation.SetUserAction("Inner");
            correlation.SetRequestID();
            string firstRequest = correlation.RequestID;
            correlation.SetRequestID();
            Assert.Equal("Inner", correlation.UserAction);
            // Request numbers count up per session and are padded to three digits, so the second
            // push ends in R002.
            Assert.EndsWith("R002", correlation.RequestID);
            correlation.ClearUserAction();
            correlation.ClearRequestID();
            Assert.Equal("Outer", correlation.UserAction);
            Assert.Equal(firstRequest, correlation.RequestID);
            Assert.EndsWith("R001", firstRequest);
            correlation.ClearUserAction();
            // The second pop runs on an empty action stack and is expected to leave "" without
            // throwing.
            correlation.ClearUserAction();
            Assert.Equal("", correlation.UserAction);
        }

        [Fact]
        public void InvalidActionThrowsAndReadOnlyRecordIgnoresPushesAndPops()
        {
            LogCorrelation correlation = LogCorrelation.CreateFromParent("S1", "Act", "REQ1");
            // An invalid action is still rejected on a read-only record, so validation happens
            // even though the push itself would be ignored.
            Assert.Throws<ArgumentException>(() => correlation.SetUserAction("no spaces"));
            correlation.SetUserAction("Other");
            correlation.SetRequestID();
            correlation.ClearRequestID();
            correlation.ClearUserAction();
            Assert.Equal("- S1 - Act - REQ1 -", correlation.ToString());
        }

        [Fact]
        public void ParentValuesDefaultToNoneSessionAndGeneratedRequest()
        {
            string baseSession = LogCorrelation.Create().SessionID;
            // An empty parent session becomes the plain session plus "NONE", and a null request is
            // replaced by nine hex digits followed by R001.
            LogCorrelation correlation = LogCorrelation.CreateFromParent("", "Act", null);
            Assert.Equal(baseSession + "NONE", correlation.SessionID);
            Assert.Equal("Act", correlation.UserAction);
            Assert.Matches("^[0-9A-F]{9}R001$", correlation.RequestID);
            correlation.SetUserAction("Ignored");
            Assert.Equal("Act", correlation.UserAction);
        }

        [Fact]
        public void ParentContextComesFromEnvironmentVariables()
        {
            Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_SESSION_ID, "EnvSession");
            Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_USER_ACTION, "EnvAction");
            Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_REQUEST_ID, "EnvRequest");
            try
            {
                LogCorrelation correlation = LogCorrelation.CreateFromParent();
                // A record read from the environment is read-only, so this pop is ignored and
                // EnvAction survives.
                correlation.ClearUserAction();
                Assert.Equal("- EnvSession - EnvAction - EnvRequest -", correlation.ToString());
            }
            finally
            {
                // The variables are removed in finally so that later tests, which expect no parent
                // context, are not affected even when an assertion fails.
                Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_SESSION_ID, null);
                Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_USER_ACTION, null);
                Environment.SetEnvironmentVariable(LogCorrelation.ENV_VAR_REQUEST_ID, null);
            }
        }

        [Fact]
        public void WithoutEnvironmentVariablesParentKeepsSessionAndStaysWritable()
        {
            LogCorrelation own = LogCorrelation.Create("Own");
            own.SetUserAction("Before");
            // With no parent variables set, the thread keeps its session but starts with an empty
            // action and stays writable, unlike a record built from parent values.
            LogCorrelation correlation = LogCorrelation.CreateFromParent();
            Assert.Equal(own.SessionID, correlation.SessionID);
            Assert.Equal("", correlation.UserAction);
            correlation.SetUserAction("After");
            Assert.Equal("After", correlation.UserAction);
        }

        [Theory]
        [InlineData("S1.REQ9", "S1", "", "REQ9")]
        [InlineData("Tello.Svr.REQ5", "Tello", "", "REQ5")]
        [InlineData("FSC.Req.0", "FSC", "Req", "0")]
        [InlineData("FSC_v3.1_7b04b982.0.15530", "FSC_v3.1_7b04b982", "", "#R15530")]
        [InlineData("Tello.ServerMgr.5111111.ReqRlz.3", "Tello.ServerMgr.5111111", "", "#R003")]
        [InlineData("A.B.Act.D.E.7", "A.B.D", "Act", "#R007")]
        [InlineData("Tello.Server.0.JNI", "Tello.Server", "", "#JNI")]
        [InlineData("Tello.5111111.ServerMgr.2.UI.C", "Tello.5111111.2", "ServerMgr", "#C")]
        [InlineData("Tello.5111111.ServerMgr.2.PA8000.R011.12", "Tello.5111111.ServerMgr", "", "#R012")]
        [InlineData("Tello.5111111.Pool.PM.2.UI.V2.Q.4", "Tello.5111111.Pool", "UI", "#R004")]
        [InlineData("A.B.C.D.E.F.G.H.I.J.5", "A.B.C", "", "#R005")]
        public void LegacyIDsParseByTokenCount(string id, string session, string action, string request)
        {
            // Expected requests are written with "#" for the session hash, so the values follow
            // from the parsed session; for "Tello.ServerMgr.5111111.ReqRlz.3" the counter 3
            // becomes R003 after the hash, while "15530" is kept whole.
            LogCorrelation correlation = LogCorrelation.CreateFromLegacyID(id);
            // "#" stands for the session's hash in nine hex digits.
            Assert.Equal(request.Replace("#", string.Format("{0:X9}", session.GetHashCode())), correlation.RequestID);
            Assert.Equal(session, correlation.SessionID);
            Assert.Equal(action, correlation.UserAction);
            // Records parsed from a legacy ID are read-only, so the parsed action stays.
            correlation.SetUserAction("ReadOnly");
            Assert.Equal(action, correlation.UserAction);
        }

        [Fact]
        public void LegacyIDWithoutSeparatorUsesDefaults()
        {
            string baseSession = LogCorrelation.Create().SessionID;
            // A null ID has no separator, so it falls back to the same defaults as an empty
            // parent: a NONE session and a generated R001 request.
            LogCorrelation correlation = LogCorrelation.CreateFromLegacyID(null);
            Assert.Equal(baseSession + "NONE", correlation.SessionID);
            Assert.Matches("^[0-9A-F]{9}R001$", correlation.RequestID);
        }

        [Fact]
        public void LegacyIDParsesBackOnAnotherThread()
        {
            LogCorrelation correlation = LogCorrelation.Create("Legacy");
            correlation.SetRequestID();
            string withoutAction = correlation.GetLegacyID();
            correlation.SetUserAction("Nav");
            string withAction = correlation.GetLegacyID();
            // A legacy ID that carries an action parses back on another thread into a record whose
            // text matches the original.
            Assert.Equal(correlation.ToString(), OnNewThread(() => LogCorrelation.CreateFromLegacyID(withAction).ToString()));
            // Without an action the round trip keeps session and request and leaves the action
            // field empty.
            Assert.Equal("- " + correlation.SessionID + " - - " + correlation.RequestID + " -",
                OnNewThread(() => LogCorrelation.CreateFromLegacyID(withoutAction).ToString()));
        }

        [Fact]
        public void CleanDropsEveryRecordAndRestartsTheCounter()
        {
            LogCorrelation before = LogCorrelation.Create();
            before.SetRequestID();
            before.SetRequestID();
            // Clean drops every thread's record, so the following Get builds a new one with a new
            // session.
            LogCorrelation.Clean();
            LogCorrelation after = LogCorrelation.Get();
            Assert.NotSame(before, after);
            Assert.NotEqual(before.SessionID, after.SessionID);
            after.SetRequestID();
            Assert.EndsWith("R001", after.RequestID);
            // The first nine characters are the session hash, so a new session changes them while
            // the counter restarts at R001.
            Assert.NotEqual(before.RequestID.Substring(0, 9), after.RequestID.Substring(0, 9));
        }
    }
}
