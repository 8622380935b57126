/*
 * Keeps one correlation record per thread, made of a session ID plus stacks of user actions and
 * request IDs, and renders it as the "- session - action - request -" text that log events carry.
 * Static factory methods fetch or create the calling thread's instance through Get and then
 * re-initialise it from explicit values, from environment variables set by a parent process, or
 * from a dotted legacy ID. The forms that take parent context mark the instance read-only, so
 * later push and pop calls are ignored. Process-wide static state (base session ID, base request
 * ID, request counter, first instance) supplies defaults for threads that bring no context, and
 * Clean resets all of it. Each change also pushes the rendered text into Serilog's LogContext
 * under "logcorrelation_id".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Serilog.Context;

namespace Teamcenter.Logging
{
    /// <summary>
    /// The <c>LogCorrelation</c> class is a context utility class for Logging. 
    /// Log context is a collection of identifiers that are used to exhibit traceability with each log event.
    /// These identifiers are shared without the need to explicitly code these identifiers on each log event,
    /// which allows for better separation of concerns.
    /// <para>
    /// These identifies are:
    /// <list type="bullet">
    /// <item>
    /// <term>SessionID</term>
    /// <description> The session identifier. For Teamcenter EE the session identifier is the primary session identifier 
    /// derived fromthe JSESSIONID or the SECURETC that is passed in the cookie header and carried within the request</description>
    /// </item>
    /// <item>
    /// <term>UserAction</term>
    /// <description>If you need to associate a sequence of HTTP rest calls under a session, known as a user action. 
    /// For example, Navigating in the Organization application would be considered a “NavigateOrg” user action. 
    /// This mechanism is for diagnostic functions to look for a “UserAction”, rather than parsing the unrelated “Operation” 
    /// or any “Requests” that do not have a “UserAction”, This allows server developers to put additional context on 
    /// their processing. This is different than Operation which is defined as a single multi part FSC function invocation</description>
    /// </item>
    /// <item>
    /// <term>RequestID</term>
    /// <description>This will refer to a single rest request end to end, from its entry to server until the response is sent out. 
    /// This is limited to only the external reason outside Teamcenter. This is optional if the consumer client does not pass it
    /// (Browser, Application Client, pool manager)</description>
    /// </item>
    /// </list></para>
    /// You pass this context through the system by sending it in an HTTP header, or sending it as an environment variable to
    /// any spawned processes such as the Teamcenter server.
    /// <para>
    /// When creating a new instance of the class, its recommended to invoke either <see cref="CreateAsParent">CreateAsParent</see> or
    /// <see cref="CreateAsParent(string)">CreateAsParent(string)</see> at the beginning of a block of work with a new context. 
    /// These methods will create a new instance of the class and initialize modifiable values appropriately.
    /// </para>
    /// <para>
    /// Note that this implementation differs from the assumptions in <see href="https://github.com/datalust/serilog/issues/91">Issue 91</see> 
    /// regarding to using the LogContext.PushProperty to ensure that context carries between threads, etc. This is no longer
    /// deemed necessary since this context information is located in a ThreadLocal store.
    /// </para>
    /// </summary>
    public class LogCorrelation
    {
        /// <summary>
        /// Processes may not create a LogCorrelationTag and may not pass on context; so we need to establish a context that shows a trace
        /// for processes like the FSC/TWS/BRsvr that are being launched.
        /// In the Spring Filter/Handler chain, Server Manager will be running 
        /// </summary>
        public static readonly string HTTP_HEADER_REQUEST_ID = "x-correlation-id";
        /// <summary>
        /// The three header names and the three environment variable names pair up by field:
        /// request, user action, session. CreateFromParent() reads the ENV_VAR_ names; the
        /// HTTP_HEADER_ names are constants for callers to use.
        /// </summary>
        public static readonly string HTTP_HEADER_USER_ACTION = "x-siemens-operation-id";
        public static readonly string HTTP_HEADER_SESSION_ID = "x-siemens-session-id";
        public static readonly string ENV_VAR_REQUEST_ID = "LOG_CORRELATION_ID";
        public static readonly string ENV_VAR_USER_ACTION = "SIEMENS_OPERATION_ID";
        public static readonly string ENV_VAR_SESSION_ID = "SIEMENS_SESSION_ID";

        /// <summary>
        /// Process-wide counter behind every generated request suffix. CalculateRequestCounterStr
        /// increments it before formatting, so the first suffix after start-up or Clean is R001.
        /// </summary>
        private static int REQUESTIDCOUNTER = 0;
        // ReSharper disable once InconsistentNaming
        private static object LOCK = new object();
        /// <summary>
        /// For an int, this pattern pads to at least three digits and never shows decimals: 7 gives
        /// "007" and 1234 gives "1234".
        /// </summary>
        private static string COUNTERFORMAT = "000.##";
        /// <summary>
        /// Renders a hash as at least nine uppercase hex digits, so 255 gives "0000000FF". A
        /// negative hash prints its 32-bit pattern padded to nine digits.
        /// </summary>
        private static string FORMAT_REQUEST_ID = "{0:X9}";
        /// <summary>
        /// Renders a legacy thread or process number as "R" plus at least three digits: 2 gives
        /// "R002" and 15530 gives "R15530".
        /// </summary>
        private static string FORMAT_REQUEST_COUNTER = "R{0:D3}";
        private static readonly int SESSIONSUFFIXMAXLENGTH = 8;

        /// <summary>
        /// Holds the first instance built since start-up or Clean, as set by the constructor. Get
        /// copies its session ID into instances it later creates for other threads.
        /// </summary>
        private static LogCorrelation FIRSTLOGCORRELATION = null;

        /// <summary>
        /// All messages within a Teamcenter process will use the ID,(We compact the 128 Bit GUID to 32) for
        /// consistency with legacy code for the first one created. The permit the logging messages on each
        /// thread to be distinguished, we concatenate this base session to a custom one for each thread
        /// </summary>
        private static string BASE_SESSION_ID = Guid.NewGuid().ToString().GetHashCode().ToString("X9");
        /// <summary>
        /// This Session ID is used for all background threads, or when thread did not specify a session.
        /// </summary>
        private static string BASE_REQUEST_ID = Guid.NewGuid().ToString().GetHashCode().ToString("X9");

        /// <summary>
        /// To simulate the fact that the Request should be the same for all requests INSIDE Teamcenter
        /// we use a LogCorrelation Stack that allows you to push context (request) onto the stack from the parent.
        /// Attempts to write to these LogCorrelations should be ignored.
        /// </summary>
        private static ThreadLocal<LogCorrelation> LOG_CORRELATIONS = new ThreadLocal<LogCorrelation>(true);

        /// <summary>
        /// Replaced only by Initialize; SessionID returns it unchanged.
        /// </summary>
        private string sessionID;
        /// <summary>
        /// Stacks let nested work push an action or request and later pop back to the enclosing
        /// one. ToString and the properties show only the top entry.
        /// </summary>
        private readonly System.Collections.Generic.Stack<string> userAction;
        private readonly System.Collections.Generic.Stack<string> requestID;
        /// <summary>
        /// Set by Initialize. When true, SetRequestID, ClearRequestID, SetUserAction and
        /// ClearUserAction leave the stacks untouched.
        /// </summary>
        private bool isReadOnly = false;
        /// <summary>
        /// Holds the handle from the latest LogContext.PushProperty; PushLogContext disposes it
        /// before each new push.
        /// </summary>
        private IDisposable disposeLogContext = null;
        /// <summary>
        /// Starts with BASE_SESSION_ID, empty stacks and write access, and performs no LogContext
        /// push. Callers in this class construct it while holding LOCK.
        /// </summary>
        private LogCorrelation()
        {
            sessionID = BASE_SESSION_ID;
            userAction = new System.Collections.Generic.Stack<string>();
            requestID = new System.Collections.Generic.Stack<string>();

            // Only the first construction since start-up or Clean becomes the source of the
            // session ID for threads that Get initialises later.
            if (FIRSTLOGCORRELATION == null)
            {
                FIRSTLOGCORRELATION = this;
            }
            // Storing the instance in the ThreadLocal binds it to whichever thread runs the
            // constructor. From then on Get and Create return it on that thread.
            LOG_CORRELATIONS.Value = this;
        }
        /// <summary>
        /// Replaces all state at once. The session is set as given, and each stack is emptied and
        /// then receives its value only if the value is non-empty. A null or "" value therefore
        /// leaves that stack empty and its property returns "".
        /// </summary>
        private void Initialize(string sessionID, string userAction, string requestID, bool readOnly)
        {
            this.sessionID = sessionID;
            this.userAction.Clear();
            if (!string.IsNullOrEmpty(userAction)) this.userAction.Push(userAction);
            this.requestID.Clear();
            if (!string.IsNullOrEmpty(requestID)) this.requestID.Push(requestID);
            this.isReadOnly = readOnly;
            // Runs after the fields are set, so the pushed text reflects the new values.
            PushLogContext();
        }
        /// <summary>
        /// Disposes the previous LogContext handle and pushes the current text, so the property
        /// is replaced rather than stacked.
        /// </summary>
        private void PushLogContext()
        {
            disposeLogContext?.Dispose();
            disposeLogContext = Serilog.Context.LogContext.PushProperty("logcorrelation_id", ToString());
        }

        /// <summary>
        /// This method is a test harness method so that tests can be indepedent
        /// </summary>
        public static void Clean()
        {
            // Replacing the ThreadLocal drops every thread's binding at once, so the next Get on
            // any thread builds a fresh instance. New base IDs and a counter of 0 make the next
            // generated request R001. Instances already held by callers keep their values.
            lock (LOCK)
            {
                LOG_CORRELATIONS = new ThreadLocal<LogCorrelation>(true);

                BASE_SESSION_ID = Guid.NewGuid().ToString().GetHashCode().ToString("X9");
                BASE_REQUEST_ID = Guid.NewGuid().ToString().GetHashCode().ToString("X9");
                REQUESTIDCOUNTER = 0;
                FIRSTLOGCORRELATION = null;
            }
        }
        /// <summary>
        /// Create a new Log Correlation Stack for this thread. This should be used if no log correlation context
        /// can be passed to the current thread, or we want to establish a separation between independent threads
         /// </summary>
         /// <returns>a new <c>LogCorrelation</c> for the current thread.</returns>
        public static LogCorrelation Create()
        {
            LogCorrelation logCorrelation;
            // Returns the thread's existing instance unchanged, or a new one with BASE_SESSION_ID,
            // empty stacks and write access. Unlike Get, this path neither copies the first
            // instance's session ID nor initialises the instance.
            lock (LOCK)
            {
                logCorrelation = LOG_CORRELATIONS.Value;
                if (logCorrelation != null)
                {
                    return logCorrelation;
                }
                return new LogCorrelation();
            }
        }
        /// <summary>
        /// Create a new Log Correlation Stack for this thread and give a custom name to count non-request threads see <see cref="CreateFromParent()"/>
        /// Typically, this starts with this the BASE_SESSION_ID and a custom suffix.
        /// Logging messages will reuse the BASE_REQUEST_ID.
        /// </summary>
        /// <param name="sessionSuffix">Custom value that will be appended to the BASE_SESSION_ID for display in logging</param>
        /// <returns>a new <c>LogCorrelation</c> for the current thread.</returns>
        public static LogCorrelation Create(string sessionSuffix)
        {
            // An empty suffix matches because the pattern uses *, which leaves the bare
            // BASE_SESSION_ID. Hyphens are rejected here, while SetUserAction accepts them.
            Regex isAlphaNumeric = new Regex("^[a-zA-Z0-9_]*$");
            // The thread's instance is fetched, and created if missing, before validation. An
            // invalid suffix therefore still leaves the thread bound to an instance.
            LogCorrelation logCorrelation = LogCorrelation.Get();
            if (!isAlphaNumeric.IsMatch(sessionSuffix))
            {
                throw new System.ArgumentException("The in suffix (" + sessionSuffix + ") must only include ASCII alpha - numeric characters.");
            }
            // Truncation example: "Worker123456" (12 characters) becomes "Worker12".
            String suffix = sessionSuffix.Length > SESSIONSUFFIXMAXLENGTH ? sessionSuffix.Substring(0, SESSIONSUFFIXMAXLENGTH) : sessionSuffix;
            // Gives a writable instance with both stacks emptied, e.g. session BASE_SESSION_ID +
            // "Worker12".
            logCorrelation.Initialize(BASE_SESSION_ID + suffix,
                "",
                "", false);

            return logCorrelation;
        }
        /// <summary>
        /// Create a new Log Correlation Stack for this thread and set all context according to the parameters.
        /// This can be used when accepting new incoming work on the server or client.
        /// Log messages are set to read-only mode, so you will not be able to clear contexts already established by the calling parent.
        /// </summary>
        /// <param name="sessionID">The session ID that applies to the calling Thread</param>
        /// <param name="userAction">The user Action that applies to the calling thread. The string passed in must only include ASCII alpha - numeric characters.</param>
        /// <param name="requestID">The requestID that applies to the calling thread. This is only used for an external request</param>
        /// <exception cref="ArgumentException">The specified userAction contains an invalid value</exception>
        public static LogCorrelation CreateFromParent(string sessionID, string userAction, string requestID)
        {
            // A null or empty session becomes BASE_SESSION_ID + "NONE". A null or empty request
            // gets a new ID such as BASE_REQUEST_ID + "R004", so the request stack is never empty
            // after this call.
            sessionID = String.IsNullOrEmpty(sessionID) ? BASE_SESSION_ID + "NONE" : sessionID;
            requestID = String.IsNullOrEmpty(requestID) ? BASE_REQUEST_ID + CalculateRequestCounterStr() : requestID;
            LogCorrelation logCorrelation = LogCorrelation.Get();
            // The userAction is pushed exactly as given when non-empty. The instance is read-only,
            // so this thread's later push and pop calls do nothing until another factory call
            // re-initialises it.
            logCorrelation.Initialize(sessionID, userAction, requestID, true);
            return logCorrelation;
        }
        /// <summary>
        /// Create a new Log Correlation Stack for this thread and get the context from the environment variables established by the parent process.
        /// This can be used to establish a new context in a spawned process, where environment variables are passed by the launch process.
        /// Log messages are set to read-only mode, so you will not be able to clear contexts already established by the calling parent.
        /// </summary>
        public static LogCorrelation CreateFromParent()
        {
            LogCorrelation logCorrelation = LogCorrelation.Get();
            string requestID = System.Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_REQUEST_ID);
            string userAction = System.Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_USER_ACTION);
            string sessionID = System.Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_SESSION_ID);
            // True when any of the three variables is non-empty. For example, only the request
            // variable set to "abc" gives session BASE_SESSION_ID + "NONE", no action, request
            // "abc", read-only. With none set, the else branch keeps the current session ID,
            // empties the stacks and makes the instance writable.
            if (!(String.IsNullOrEmpty(sessionID) && String.IsNullOrEmpty(userAction)) ||
                !String.IsNullOrEmpty(requestID))
            {
                string sID = String.IsNullOrEmpty(sessionID) ? BASE_SESSION_ID + "NONE" : sessionID;
                // Null becomes "", and Initialize pushes nothing for either value.
                string uA = (null == userAction ? "" : userAction);
                string rID = String.IsNullOrEmpty(requestID) ? BASE_REQUEST_ID + CalculateRequestCounterStr() : requestID;
                logCorrelation.Initialize(sID, uA, rID, true);
            }
            else
                logCorrelation.Initialize(logCorrelation.SessionID, "", "",false);
            return logCorrelation;
        }
        /// <summary>
        /// Create a new Log Correlation Stack for this thread and convert a Legacy ID conventions to the new API.
        /// This is sometimes as a bridge API while we are migrating from the old Logging API to new.
        /// We can take an old style ID with a value for Session ID, User Action (optional), and Request Counter, to convert to
        /// the new API. Some IDs come in with an "Svr" and "Mux" appended in front of the ID, wjich no longer apply,
        ///
        /// <u>Legacy Conventions</u>
        /// <list type="table">
        /// <item>
        /// <term>SessionID.OperationID.SessionType</term>
        /// <description>FSC.Req.0 where Session = "FSC" and user action is "Req", no Server</description>
        /// </item>
        /// <item>
        /// <term>SessionID.SessionType.Thread</term>
        /// <description>147AAE2611224A6E.4.1 where Session = 147AAE2611224A6E and thread is 4</description>
        /// </item>
        /// <item>
        /// <term>SessionID.SessionType.ProcessID</term>
        /// <description>FSC_v3.1_7b04b982.0.15530 where Session = FSC_v3.1_7b04b982 and ProcessID is 15530</description>
        /// </item>
        /// <item>
        /// <term>SessionID.SessionType.ProcessID.OperationID.SessionType.Thread</term>
        /// <description>FSC_v3.1_7b04b982.SERVER.41092.Server.0.1 where Session = FSC_v3.1_7b04b982 and ProcessID is 41092
        /// and UserAction is Server and Thread is 1</description>
        /// </item>
        /// </list>
        /// </summary>
        /// <remarks>
        /// For local clients like AWC, there is a limit to the number of server processes that can be spawned which is determined by the 
        /// client preference AWC0PoolSegmentCounters (This is 09000). This parameter is also passed to Server Manager so that a hashcode can
        /// be computed, so it is only necessary to log the last three digits, which relates to the thread pool number.
        ///
        /// Here are some examples of use case
        /// Tello.Server.0.JNI
        /// Tello.Measure.0
        /// Tello.ServerMgr.5111111.ReqRlz.3
        /// Tello.ServerMgr.3888888.Svr.2.V2.Q
        /// Tello.ServerMgr.3888888.UI.2.V2.Q
        /// Tello.ServerMgr.3888888.Svr.2.V2.Q2222222226ddde8211222222
        /// Tello.5111111.ServerMgr.2.UI.C
        /// Tello.5111111.ServerMgr.2.Svr.C
        /// Tello.PM.1.d028d3f1612afaa.429496730_1522957890_53rpAoww2LI
        /// Tello.5111111.Pool.PM.2.UI.V2.Q.8e08d3f1612afaa7.429496730_1524579321_VufD1k6qrDQ
        /// Tello.5111111.Pool.PM.2.UI.V2.Q.7fc4d3f1612afaa.429496730_1524579330_VufD1k6qrDQ
        /// Tello.5111111.ServerMgr.2.PA8000.R011
        /// Tello.5111111.ServerMgr.2.PA8000.R012
        /// Tello.5111111.ServerMgr.2.PA8000.R013
        /// Tello.5111111.ServerMgr.2.PA8000.R014
        /// Tello.5111111.ServerMgr.2.PA8000.R018
        /// Tello.Server.0.JNI
        /// Tello.Server.0.JNI
        /// Tello.Server.0.JNI
        ///</remarks>
        /// <param name="id"></param>
        /// <returns></returns>
        public static LogCorrelation CreateFromLegacyID(string id)
        {
            LogCorrelation logCorrelation = LogCorrelation.Get();
            // Null is treated as empty, which splits into a single token and falls through to the
            // final default branch.
            if (null == id) id = "";
            // Every occurrence of the substring is removed, so "A.Svr.B" becomes "A.B" and the
            // token count drops by one.
            id = id.Replace(".Svr", "");
            id = id.Replace(".Mux", "");
            String pattern = "\\.";

            // Each character of the pattern string is a separate separator, so the id splits on
            // backslashes as well as dots. Consecutive separators produce empty tokens, and these
            // still count.
            String[] tokens = id.Split(pattern.ToCharArray());

            string sessionID = string.Empty;
            string userAction = "";
            string requestID = string.Empty;

            // Two tokens: session and request are taken verbatim, with no action.
            if (tokens.Length == 2)
            {
                sessionID = tokens[0];
                requestID = tokens[1];
            }
            else if (tokens.Length == 3)
            {
                // Three tokens are used verbatim: "FSC.Req.0" gives session "FSC", action "Req",
                // request "0".
                sessionID = tokens[0];
                userAction = tokens[1];
                requestID = tokens[2];
            }
            else if (tokens.Length == 4)
            {
                // Example: "FSC_v3.1_7b04b982.0.15530" gives four tokens. The session becomes
                // "FSC_v3.1_7b04b982" and the request is that session's hash in nine hex digits
                // followed by "R15530"; the third token is dropped.
                sessionID = tokens[0] + "." + tokens[1];
                requestID = LegacyRequestID(sessionID, tokens[3]);
            }
            else if (tokens.Length == 5)
            {
                // Five tokens: the first three are joined as the session, the fourth is dropped,
                // and the fifth is the counter.
                sessionID = tokens[0] + "." + tokens[1] + "." + tokens[2];
                requestID = LegacyRequestID(sessionID, tokens[4]);
            }
            else if (tokens.Length == 6)
            {
                // Six tokens: tokens 0, 1 and 3 form the session, token 2 is the action, and token
                // 5 is the counter. Token 4 is dropped.
                sessionID = tokens[0] + "." + tokens[1] + "." + tokens[3];
                userAction = tokens[2];
                requestID = LegacyRequestID(sessionID, tokens[5]);
            }
            else if (tokens.Length == 9)
            {
                // Nine tokens are matched before the >= 7 branch, so only this length gets an
                // action (token 5); the counter comes from token 8.
                sessionID = tokens[0] + "." + tokens[1] + "." + tokens[2];
                userAction = tokens[5];
                requestID = LegacyRequestID(sessionID, tokens[8]);
            }
            else if (tokens.Length >= 7)
            {
                // Seven, eight, or ten or more tokens: the first three form the session, the last
                // is the counter, and no action is set.
                sessionID = tokens[0] + "." + tokens[1] + "." + tokens[2];
                requestID = LegacyRequestID(sessionID, tokens[tokens.Length - 1]);
            }
            else // (tokens.Length == 1)
            {
                // A single token, meaning any id with no separator including the empty id, ignores
                // the id's content and uses base defaults with a new counter.
                sessionID = BASE_SESSION_ID + "NONE";
                requestID = BASE_REQUEST_ID + CalculateRequestCounterStr();
            }
            // Every branch, the default included, ends in read-only mode.
            logCorrelation.Initialize(sessionID, userAction, requestID, true);


            return logCorrelation;
        }
        /// <summary>
        /// The session's hash in nine hex digits followed by the counter token: an integer token
        /// gives "R" plus at least three digits, any other token (e.g. "JNI", or "R011") follows
        /// the hash verbatim.
        /// </summary>
        private static string LegacyRequestID(string sessionID, string counterToken)
        {
            return string.Format(FORMAT_REQUEST_ID, sessionID.GetHashCode()) + (Int32.TryParse(counterToken, out int counter) ? string.Format(FORMAT_REQUEST_COUNTER, counter) : counterToken);
        }
        /// <summary>
        /// Return the Log Correlation instance for this thread, or create a new instance of the first instance is not exhibited.
        /// </summary>
        /// <returns>The <c>LogCorrelation</c> instance for the current thread</returns>
        public static LogCorrelation Get()
        {
            LogCorrelation logCorrelation = null;
            lock (LOCK)
            {
                // IsValueCreated becomes true only once the constructor has stored an instance for
                // this thread, so checking it creates nothing.
                if (LOG_CORRELATIONS.IsValueCreated)
                    return LOG_CORRELATIONS.Value;
                // Before any instance exists, the thread gets an uninitialised one with
                // BASE_SESSION_ID, which also becomes FIRSTLOGCORRELATION.
                if (FIRSTLOGCORRELATION == null)
                {
                    return new LogCorrelation();
                }
                logCorrelation = new LogCorrelation();
            }
            // Later threads copy the first instance's session ID and get empty stacks, write
            // access and a LogContext push. This runs outside the lock because it only changes the
            // new, already-bound instance.
            logCorrelation.Initialize(FIRSTLOGCORRELATION.SessionID, "", "", false);
            return logCorrelation;
        }
        /// <summary>
		///<para>
		/// This method will yield a string with Session, User Action and Request Counter. Its wrapped in dashes.
		///</para> 
		///This method will yield this string.
		///<code>
		///sessionID [userAction] [requestID]
		/// </code>
		///If no requestID is specified, the output will look as follows
		///<code>
		///sessionID
		/// </code>
        ///<para>
        ///Current instances of this class should be considered as immutable, i.e. a new instance created if any changes are needed.
        ///</para>
        /// </summary>
        /// <returns>A formatted string represented by the Log Correlation instance</returns>
        public override string ToString()
        {
            // Only the stack tops are shown: session "S1", action "Nav" and request "R001" give "-
            // S1 - Nav - R001 -", and empty stacks give "- S1 - - -".
            string value = "- " + this.sessionID + " -";
            if (this.userAction.Count > 0)
            {
                value += " " + this.userAction.Peek();
            }
            value += " -";
            if (this.requestID.Count > 0)
            {
                value += " " + this.requestID.Peek();
            }
            value += " -";
            return value;
        }
        /// <summary>
        /// Push a request to the start of the stack
        /// </summary>
        public void SetRequestID()
        {
            // Pushes BASE_REQUEST_ID plus the next counter value, such as BASE_REQUEST_ID +
            // "R002", rather than anything derived from the current request. When read-only,
            // nothing is pushed and the counter does not advance.
            if (!isReadOnly)
            {
                requestID.Push(BASE_REQUEST_ID + CalculateRequestCounterStr());
                PushLogContext();
            }
        }
        /// <summary>
        /// Returns the top request ID
        /// </summary>
        public string RequestID
        {
            get
            {
                // An empty stack gives "" rather than null.
                return ((this.requestID.Count > 0) ? requestID.Peek() : "");
            }
        }
        /// <summary>
        /// Pop the top Request ID (R012 in ToString() from the stack)
        /// </summary>
        public void ClearRequestID()
        {
            if (!isReadOnly)
            {
                // Calling this on an empty stack does nothing. After a pop, the previously pushed
                // request becomes the top again.
                if (requestID.Count > 0)
                {
                    requestID.Pop();
                    PushLogContext();
                }
            }
        }
        /// <summary>
        /// push a operation/user Action on the stack
        /// </summary>
        /// <param name="userAction"></param>
        /// <exception cref="ArgumentException">The specified value contains an invalid value</exception>
        public void SetUserAction(string userAction)
        {
            // Accepts letters, digits, underscore, hyphen and the empty string. A null value makes
            // Regex.IsMatch throw ArgumentNullException.
            Regex isAlphaNumeric = new Regex("^[a-zA-Z0-9_\\-]*$");
            // Validation comes before the read-only check, so an invalid value throws even on a
            // read-only instance.
            if (!isAlphaNumeric.IsMatch(userAction))
            {
                throw new System.ArgumentException("The userAction (" + userAction + ") must only include ASCII alpha - numeric characters.");
            }
            // A valid value on a read-only instance is dropped without any error.
            if (!this.isReadOnly)
            {
                this.userAction.Push(userAction);
                PushLogContext();
            }
        }
        /// <summary>
        /// Pop the Top User Action off the stack
        /// </summary>
        public void ClearUserAction()
        {
            if (!isReadOnly)
            {
                // Mirrors ClearRequestID: an empty stack does nothing, and a pop exposes the
                // enclosing action.
                if (this.userAction.Count > 0)
                {
                    this.userAction.Pop();
                    PushLogContext();
                }
            }
        }
        /// <summary>
        /// Returns the top user action
        /// </summary>
        /// <value>The user action.</value>
        public string UserAction
        {
            get
            {
                return ((this.userAction.Count > 0) ? userAction.Peek() : "");
            }
        }
        /// <summary>
        /// Session ID. This should never change during the life of a thread
        /// </summary>
        public string SessionID
        {
            get
            {
                return this.sessionID;
            }
        }
        /// <summary>
        /// Increments before formatting, so a counter of 41 yields "R042". At int.MaxValue it wraps
        /// to 1, so "R000" never appears after the first call.
        /// </summary>
        private static String CalculateRequestCounterStr()
        {
            lock (LOCK)
            {
                if (REQUESTIDCOUNTER < int.MaxValue)
                    REQUESTIDCOUNTER++;
                else
                    REQUESTIDCOUNTER = 1;
                return "R" + REQUESTIDCOUNTER.ToString(COUNTERFORMAT);
            }
        }
        /// <summary>
        /// Joins the fields with dots: "S1.Nav.R001", or "S1.R001" when there is no action. With
        /// dot-free parts that contain no ".Svr" or ".Mux", CreateFromLegacyID parses this back
        /// into the same values, as three or two tokens.
        /// </summary>
        public string GetLegacyID()
        {
            string result = this.SessionID + ".";
            if (!String.IsNullOrEmpty(this.UserAction)) result += this.UserAction + ".";
            result += this.RequestID;
            return result;
        }
    }
}
