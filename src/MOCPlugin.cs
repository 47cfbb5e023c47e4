/*
 * Relays text commands from a host program to a local instant-messaging client through
 * CommunicatorAPI, and passes replies back through an observer. SendMessageToMOC maps each command
 * string to an Operation, queues it under m_arrayRequestOperationsLock and starts a background
 * worker when none is alive. ExecuteOperations drains the queue in batches and hands each item to
 * RunRequest. RunRequest checks the client process, creates the Messenger object if needed, and
 * dispatches to user listing, text invitations or presence changes. The Messenger object is
 * guarded by m_MocClientLock and handed to the presence, contact and chat managers in
 * CreateClient, while sign-in data is cached lazily and cleared on sign-out or when the process is
 * gone.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace CommunicatorClient_COM
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("665fa25d-397f-4e0f-a417-a019619162a9")]
    [ComVisibleAttribute(true)]
	[ComSourceInterfaces(typeof(IMOCObserver))]
	public partial class MOCPlugin : IMOCPlugin
	{
        #region Global Variables

        /// <summary>
        /// Process names given to Utils.IsSomeProcessRunning at start-up and again by RunRequest,
        /// GetUsersMOC and ChangeStateMoc before they touch the client.
        /// </summary>
        private string[] LOCAL_PROCESS_TO_DETECT = new string[] { "communicator.exe", "commun~1.exe" };
		/// <summary>
		/// Ports given to Utils.IsProcessTcpConnectedToPort; GetUsersMOC and ChangeStateMoc treat a
		/// false result as not signed in and clear the cached server.
		/// </summary>
		private int[] PORT_WHERE_CONNECTED_TO_SERVER = new int[] { 5060, 5061, 443 };

		/// <summary>
		/// Receives every reply through OnMessageFromMOC; it is set by SetMOCObserver, which
		/// refuses null, and RunRequest reads it without a lock.
		/// </summary>
		private IMOCObserver m_observer = null;
		/// <summary>
		/// Messenger object with the five event handlers attached; it is null until
		/// CreateCommunicator runs and again after DestroyCommunicator. Null checks go through
		/// m_MocClientLock, but the methods that follow such a check use the field directly.
		/// </summary>
		private CommunicatorAPI.Messenger m_MocClient = null;

		/// <summary>
		/// Login part of the own sign-in name, set by CheckAndSetMyCommunicatorData and inserted as
		/// the inviter's name in SendText messages.
		/// </summary>
		private string m_myCommunicatorNickname = null;
		/// <summary>
		/// Server part of the own sign-in name, and also the cache flag: while it is non-null,
		/// CheckAndSetMyCommunicatorData returns at once. It is cleared on sign-out, by
		/// ResetCommunicatorData and when the status is offline, and SendText appends it after "@"
		/// to build the destination.
		/// </summary>
		private string m_myServer = null;
		/// <summary>
		/// Current worker thread; it is created in SendMessageToMOC and nulled by
		/// ExecuteOperations, both under m_arrayRequestOperationsLock.
		/// </summary>
		private Thread m_MyThread = null;

        /// <summary>
        /// Serialises creation, teardown and null checks of m_MocClient.
        /// </summary>
        private object m_MocClientLock = new object();

		/// <summary>
		/// The three managers are built once in the constructor without a client and get the
		/// Messenger object only when CreateClient succeeds.
		/// </summary>
		private PresenceManager m_PresenceManager = null;
		private ContactsManager m_ContactsManager = null;
		private ChatManager m_ChatManager = null;

        private string m_myLyncUri = null;
        private string m_myLyncNickname = null;

        public string LocalUri
        {
            get { return m_myLyncUri; }
            set { m_myLyncUri = value; }
        }

        #endregion

        #region Enums & Structures

        /// <summary>
        /// Command kinds recognised by SendMessageToMOC; none marks commands that are acknowledged
        /// but never queued.
        /// </summary>
        private enum Operation
        {
			none,
			ListUsers,
			ListUsersState,
			ListUsersStateBase64,
			ListUsersStateUtf8,
			SendText,
			EntityBalancer,
			SessionState
		};

        /// <summary>
        /// A queued command: the parsed Operation plus the trimmed original text, which SendText
        /// and ChangeState parse again for their arguments.
        /// </summary>
        private struct RequestOperation
        {
            public Operation operationFromBelsatec;
            public string requestFromBelsatec;
        }

        #endregion

        #region Init Functions

        /// <summary>
        /// ContactsManager is given this plugin; none of the managers has a Messenger object yet.
        /// </summary>
        public MOCPlugin()
		{
			m_PresenceManager = new PresenceManager();
			m_ContactsManager = new ContactsManager(this);
			m_ChatManager = new ChatManager();
		}

		~MOCPlugin()
		{

		}

		#endregion
		#region Query Functions

		/// <summary>
		/// Reads the field under the same lock that CreateCommunicator and DestroyCommunicator hold
		/// while they change it.
		/// </summary>
		private bool IsCommunicatorOk()
		{
			bool ok = false;
			lock (m_MocClientLock)
			{
				ok = (m_MocClient != null);
			}
			return ok;
		}

		private bool IsObserverOk()
		{
			bool ok = (m_observer != null);
			return ok;
		}

		#endregion
		#region Initialise MOC Client

		/// <summary>
		/// Returns true when the client process is absent, leaving creation to the first queued
		/// request. It returns false only when CreateClient fails or an exception is caught.
		/// </summary>
		public bool InitializePlugin()
		{
			Logger.Filelog(" ******************************************************************** ");
			Logger.Filelog(" ****************** Belsatec MOC-Lync plugin");

			try
			{
				Assembly curAssembly = Assembly.GetExecutingAssembly();
				Logger.Filelog(" ****************** Assembly: " + curAssembly.FullName);
				Logger.Filelog(" ******************************************************************** ");


				// Checked first, so that no Messenger object is created unless one of
				// LOCAL_PROCESS_TO_DETECT is found.
				bool isMsnRunning = Utils.IsSomeProcessRunning(LOCAL_PROCESS_TO_DETECT);

				Logger.Filelog("[VIRTUAL MACHINE        = " + ".NET FRAMEWORK" + " " + Environment.Version.ToString() + "]");
				Logger.Filelog("[HOST                   = " + Environment.MachineName.ToLower() + "]");
				Logger.Filelog("[OS VERSION             = " + Utils.GetMachineOS() + " " + Environment.OSVersion.ServicePack + "]");
				Logger.Filelog("[USERNAME               = " + Environment.UserName.ToString() + "@" + Environment.UserDomainName.ToString() + "]");
				Logger.Filelog("[WORKING DIR            = " + Environment.CurrentDirectory.ToString() + "]");
				Logger.Filelog("[Communicator\\Lync running   = " + isMsnRunning + "]");

				if (!isMsnRunning)
				{
					Logger.Filelog("WARNING: communicator not running. Do NOT create client instance.");
				} // if

				if (isMsnRunning)
				{
					if (!CreateClient())
					{
						Logger.Filelog("ERROR: MOC not installed-and-running-properly. exit");
						return false;
					} // if
				} // if

				Logger.Filelog("end: OK");
				return true;
			}
			catch (Exception e)
			{
				Logger.Filelog("\t Exception: " + e.ToString());
				return false;
			} // catch
		} // InitializePlugin

		/// <summary>
		/// Creates the Messenger object and, only if it exists afterwards, passes it to all three
		/// managers. If the constructor throws, the exception reaches the caller's catch block.
		/// </summary>
		private bool CreateClient()
		{
			bool bSuccess = false;

			CreateCommunicator();

			if (IsCommunicatorOk())
			{
				m_PresenceManager.SetMocClient(m_MocClient);
				m_ContactsManager.SetMocClient(m_MocClient);
				m_ChatManager.SetMocClient(m_MocClient);

				bSuccess = true;
			} // if

			return bSuccess;
		} // CreateClient

		/// <summary>
		/// Replaces m_MocClient with a fresh object and subscribes five handlers. RunRequest,
		/// GetUsersMOC and ChangeStateMoc reach it only when no object exists; unlike CreateClient,
		/// it does not hand the object to the managers.
		/// </summary>
		private void CreateCommunicator()
		{
			lock (m_MocClientLock)
			{
				m_MocClient = new CommunicatorAPI.Messenger();
				m_MocClient.OnSignin += Communicator_OnSignin;
				m_MocClient.OnSignout += Communicator_OnSignout;
				m_MocClient.OnIMWindowCreated += Communicator_OnIMWindowCreated;
				m_MocClient.OnIMWindowDestroyed += Communicator_OnIMWindowDestroyed;
				m_MocClient.OnIMWindowContactRemoved += Communicator_OnIMWindowContactRemoved;
			}
		} // CreateCommunicator

		/// <summary>
		/// Unsubscribes the same five handlers before dropping the reference. It returns false when
		/// there is nothing to destroy.
		/// </summary>
		private bool DestroyCommunicator()
		{
			lock (m_MocClientLock)
			{
				if (m_MocClient == null)
				{
					return false;
				} // if

				m_MocClient.OnSignin -= Communicator_OnSignin;
				m_MocClient.OnSignout -= Communicator_OnSignout;
				m_MocClient.OnIMWindowCreated -= Communicator_OnIMWindowCreated;
				m_MocClient.OnIMWindowDestroyed -= Communicator_OnIMWindowDestroyed;
				m_MocClient.OnIMWindowContactRemoved -= Communicator_OnIMWindowContactRemoved;
				m_MocClient = null;
			}

			// Runs outside the lock; clearing the cached server makes the next
			// CheckAndSetMyCommunicatorData read the sign-in name again.
			ResetCommunicatorData();
			return true;
		} // DestroyCommunicator

		#endregion
		#region Set MOC Observer & Send Message to MOC

		/// <summary>
		/// Null is rejected and leaves any earlier observer in place.
		/// </summary>
		public bool SetMOCObserver(IMOCObserver observer)
		{
			if (observer == null)
			{
				Logger.Filelog("Error: null observer will be set.");
				return false;
			}

			m_observer = observer;
			Logger.Filelog("set");
			return true;
		} // SetMOCObserver

		/// <summary>
		/// The return value only acknowledges the command: recognised and unknown commands both
		/// yield true, and false appears only when an exception is caught, such as Trim on a null
		/// message. Results reach the host later through the observer.
		/// </summary>
		public bool SendMessageToMOC(string message)
		{
			const bool bDefaultReply = true;
            bool bReply = bDefaultReply;

            try
            {
                // Every comparison below uses ToUpper, so commands are case-insensitive.
                string request = message.Trim();
                Logger.Filelog("request: [" + HidePasswordForLog(request) + "]");

                RequestOperation requestOperation;
                requestOperation.requestFromBelsatec = request;
                requestOperation.operationFromBelsatec = Operation.none;

                // The exact UTF8 test must come before StartsWith("+LISTUSERS_STATE"), which would
                // also match it. "+listusers_state_utf8" gives ListUsersStateUtf8,
                // "+LISTUSERS_STATE_X" gives ListUsersState, and "+LISTUSERS X" matches nothing
                // and is logged as unknown.
                if (request.ToUpper().Equals("+LISTUSERS_STATE_UTF8"))
                {
                    requestOperation.operationFromBelsatec = Operation.ListUsersStateUtf8;
                }
                else if (request.ToUpper().Equals("+LISTUSERS"))
                {
                    requestOperation.operationFromBelsatec = Operation.ListUsers;
                }
                else if (request.ToUpper().StartsWith("+LISTUSERS_STATE"))
                {
                    requestOperation.operationFromBelsatec = Operation.ListUsersState;
                }

                else if (request.ToUpper().Equals("+REQUEST_ENTITY_BALANCER"))
                {
                    requestOperation.operationFromBelsatec = Operation.EntityBalancer;
                }
                else if (request.ToUpper().StartsWith("+WCF "))
                {
                    // The trailing space in "+WCF " and "+SENDTEXT " means a bare keyword cannot
                    // match, because Trim has already removed any trailing space.
                    requestOperation.operationFromBelsatec = Operation.SessionState;
                }
                else if (request.ToUpper().StartsWith("+SENDTEXT "))
                {
                    requestOperation.operationFromBelsatec = Operation.SendText;
                }

                else if (request.ToUpper().StartsWith("+INFO "))
                {
                    // +INFO and +MODERATION are accepted, but the operation stays none, so nothing
                    // is queued.
                    bReply = true;
                }
                else if (request.ToUpper().StartsWith("+MODERATION "))
                {
                    bReply = true;
                }

                else
                {
                    Logger.Filelog("warning: unknown request [" + HidePasswordForLog(request) + "] -> not handled");
                    bReply = true;
                }

				// count is the whole queue length, so even a command that is not queued starts a
				// worker when earlier items are still pending.
				int count = 0;

                lock (m_arrayRequestOperationsLock)
				{
                    if (requestOperation.operationFromBelsatec != Operation.none)
                    {
                        m_arrayRequestOperations.Add(requestOperation);
                    }
                    count = m_arrayRequestOperations.Count; 
				}

				if (count > 0)
				{
					// A worker is started only when none exists or the last one has ended. A live
					// worker picks up this request on its next pass over the queue: it drops
					// m_MyThread under the same lock once a pass finds the queue empty.
					lock (m_arrayRequestOperationsLock)
					{
						if ((m_MyThread == null) || ((m_MyThread != null) && (!m_MyThread.IsAlive)))
						{
							ThreadStart threadStart = new ThreadStart(ExecuteOperations);
							m_MyThread = new Thread(threadStart);
							// Background, so the worker does not keep the process alive on
							// shutdown.
							m_MyThread.IsBackground = true;
							m_MyThread.Start();
						}//
					}
				} // if
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
				bReply = false;
			} // catch

			return bReply;
		} // SendMessageToMOC

		/// <summary>
		/// Returns false when no client exists. A later queued request can create the client again
		/// through RunRequest.
		/// </summary>
		public bool DestroyPlugin()
		{
			if (!IsCommunicatorOk())
			{
				return false;
			}

			Logger.Filelog("DestroyPlugin start");

			bool bSuccess = DestroyCommunicator();
			if (bSuccess)
			{
				Logger.Filelog("OK: plugin destroyed successfully");
			}
			else
			{
				Logger.Filelog("ERROR: destroying plugin/releasing resources");
			} // else

			Logger.Filelog("DestroyPlugin   end");
			return bSuccess;
		} // DestroyPlugin

		private void nullCallBack(Object state)
		{

		} // nullCallBack

        #endregion
        #region Private Members



        /// <summary>
        /// Gates each request. If the process is gone, it destroys the client and drops the
        /// request; otherwise it creates the client if needed, refreshes sign-in data and drops the
        /// request when offline. Exceptions are logged and swallowed so ExecuteOperations continues
        /// with the next item.
        /// </summary>
        private void RunRequest(RequestOperation requestOperation)
        {
            try
            {
                        bool isMsnRunning = Utils.IsSomeProcessRunning(LOCAL_PROCESS_TO_DETECT);
                        if (!isMsnRunning)
                        {
                            Logger.Filelog("WARNING: communicator not running. Do NOT create client instance.");

                            if (IsCommunicatorOk())
                            {
                                DestroyCommunicator();
                            } // if

                            return;
                        } // if

                        if (!IsCommunicatorOk())
                        {
                            if (!CreateClient())
                            {
                                Logger.Filelog("ERROR: communicator not installed-and-running-properly. exit");
                                return;
                            }
                        } // if

                        CheckAndSetMyCommunicatorData();
                        if (m_MocClient.MyStatus == CommunicatorAPI.MISTATUS.MISTATUS_OFFLINE)
                        {
                            Logger.Filelog("warning: communicator not logged in. exit");
                            return;
                        } // if

                        // ANALYSE OPERATION REQUIRED
                        string request = requestOperation.requestFromBelsatec;
                        string reply = null;

                        switch (requestOperation.operationFromBelsatec)
                        {
                            case Operation.ListUsers:
                                // Calls GetUsersMOC directly with all flags false, which lists
                                // bare logins; the state variants go through GetUsers, which first
                                // requires a client.
                                reply = GetUsersMOC(false, false, false);
                                break;
                            case Operation.ListUsersState:
                                reply = GetUsers(true, false, false);
                                break;
                            case Operation.ListUsersStateUtf8:
                                reply = GetUsers(true, true, true);
                                break;
                            case Operation.EntityBalancer:
                                reply = GetEntityBalancer();
                                break;
                            case Operation.SendText:
                                // SendText and ChangeState leave reply null, so these operations
                                // send nothing back to the observer.
                                SendText(request);
                                break;
                            case Operation.SessionState:
                                ChangeState(request);
                                break;
                            case Operation.none:
                                Logger.Filelog("error: operation not set. exit.");
                                return;
                        } // switch

                        if (!Utils.IsInvalidString(reply))
                        {
                            Logger.Filelog("response: [" + reply + "]");

                            // The reply is already logged, but without an observer it is dropped.
                            if (!IsObserverOk())
                            {
                                Logger.Filelog("error: observer is not set. not possible to perform action.");
                                return;
                            } // if

                            m_observer.OnMessageFromMOC(reply);
                        } // if
            }
            catch (Exception e)
            {
                Logger.Filelog("error: " + e.ToString());
            } // catch
        } // RunRequest

        /// <summary>
        /// Only the server is cleared; that alone makes the next CheckAndSetMyCommunicatorData read
        /// the sign-in name again.
        /// </summary>
        private void ResetCommunicatorData()
        {
            m_myServer = null;
        }

        /// <summary>
        /// Guarded form used by SendText, which refreshes sign-in data only when a client exists.
        /// </summary>
        private void CheckAndSetClientData()
        {
            if (IsCommunicatorOk())
            {
                CheckAndSetMyCommunicatorData();
            } // if
        } // CheckAndSetClientData

        /// <summary>
        /// Fills the nickname and server once per sign-in. While offline, m_myServer stays null, so
        /// the next call tries again. The nickname is assigned before the server, so an exception
        /// between them leaves the nickname updated and the server null.
        /// </summary>
        private void CheckAndSetMyCommunicatorData()
        {
            try
            {
                if (m_myServer != null)
                {
                    return;
                } // if

                Logger.Filelog("[my_status     = " + m_MocClient.MyStatus + "]");

                if (m_MocClient.MyStatus == CommunicatorAPI.MISTATUS.MISTATUS_OFFLINE)
                {
                    m_myServer = null;
                    return;
                } // if

                string mySigninName = m_MocClient.MySigninName;
                Logger.Filelog("[my_signinname = " + mySigninName + "]");

                m_myCommunicatorNickname = Utils.GetLoginFromSigninName(mySigninName);
                Logger.Filelog("[my_nickname   = " + m_myCommunicatorNickname + "]");

                m_myServer = Utils.GetServerFromSigninName(mySigninName);
                Logger.Filelog("[my_server     = " + m_myServer + "]");
            } // try
            catch (Exception e)
            {
                Logger.Filelog("error: " + e.ToString());
            } // catch
        } // CheckAndSetMyCommunicatorData

		/// <summary>
		/// Fixed reply; nothing is read from the client.
		/// </summary>
		private string GetEntityBalancer()
		{
			return "+ENTITY_BALANCER ##";
		} // GetEntityBalancer

		/// <summary>
		/// Returns an empty string without touching the client when none exists.
		/// </summary>
		private string GetUsers(bool withState, bool withName, bool utf8)
		{
			if (IsCommunicatorOk())
			{
				return GetUsersMOC(withState, withName, utf8);
			} // if

			return "";
		} // GetUsers

		/// <summary>
		/// Builds "+USERS " or "+USERS_UTF8 " followed by contacts; the utf8 flag changes only the
		/// prefix. Every failed check throws, and the catch logs the message, so the reply is then
		/// the bare prefix with no contacts.
		/// </summary>
		private string GetUsersMOC(bool withState, bool withName, bool utf8)
		{
			Logger.Filelog("Retrieving users from MOC...");
			string prefix = utf8 ? "+USERS_UTF8 " : "+USERS ";

			try
			{
				string usersOnline = "";

				bool bCommunicatorProcessRunning = Utils.IsSomeProcessRunning(LOCAL_PROCESS_TO_DETECT);

				Logger.Filelog("Looking for Communicator process running... " + (bCommunicatorProcessRunning ? "YES" : "NO"));

				// Both checks run before either is tested, so both results are logged.
				bool bIsProcessTcpConnectedToPort = Utils.IsProcessTcpConnectedToPort(PORT_WHERE_CONNECTED_TO_SERVER);

				Logger.Filelog("Looking for Communicator process logged... " + (bIsProcessTcpConnectedToPort ? "YES" : "NO"));

				if (!bCommunicatorProcessRunning)
				{
					ResetCommunicatorData();
					throw new Exception("warning: communicator not running. continue.");
				} // if

				if (!bIsProcessTcpConnectedToPort)
				{
					ResetCommunicatorData();
					throw new Exception("warning: communicator not logged in. continue.");
				} // if

				// Creates the object directly, so the managers are not handed it here.
				if (!IsCommunicatorOk())
				{
					CreateCommunicator();
				} // if

				if (!IsCommunicatorOk())
				{
					throw new Exception("warning: communicator not installed-and-running-properly.");
				} // if

				CheckAndSetMyCommunicatorData();
				if (m_MocClient.MyStatus == CommunicatorAPI.MISTATUS.MISTATUS_OFFLINE)
				{
					throw new Exception("warning: communicator not logged in. continue.");
				} // if

				// Counts emitted entries and decides the separator, so the first entry has no
				// leading comma. The self contact and omitted contacts do not advance it.
				int numberOfContactsNonSelfRetrieved = 0;
				foreach (CommunicatorAPI.IMessengerContact contact in ((CommunicatorAPI.IMessenger3)m_MocClient).MyContacts as CommunicatorAPI.IMessengerContacts)
				{
					Logger.Filelog("contact: [" + contact.SigninName + "] [" + contact.Status + "]");

					string s = "";

					if (!contact.IsSelf)
					{
						if (withState)
						{
							// Mapping: ONLINE gives 0; BUSY, OUT_TO_LUNCH and OUT_OF_OFFICE give
							// 1; BE_RIGHT_BACK, IDLE and AWAY give 3; ON_THE_PHONE gives 7. Any
							// other status leaves -1, and the contact is left out.
							int state = -1;

							switch (contact.Status)
							{
								case CommunicatorAPI.MISTATUS.MISTATUS_ONLINE:
									state = 0;
									break;
								case CommunicatorAPI.MISTATUS.MISTATUS_BUSY:
								case CommunicatorAPI.MISTATUS.MISTATUS_OUT_TO_LUNCH:
								case CommunicatorAPI.MISTATUS.MISTATUS_OUT_OF_OFFICE:
									state = 1;
									break;
								case CommunicatorAPI.MISTATUS.MISTATUS_BE_RIGHT_BACK:
								case CommunicatorAPI.MISTATUS.MISTATUS_IDLE:
								case CommunicatorAPI.MISTATUS.MISTATUS_AWAY:
									state = 3;
									break;
								case CommunicatorAPI.MISTATUS.MISTATUS_ON_THE_PHONE:
									state = 7;
									break;
							} // switch

							if (state != -1)
							{
								// Swaps "Last, First" around the first comma. For "Ab, Cd", idx is
								// 2 and length is 6-3=3, giving " Cd" + " " + "Ab", which is
								// trimmed below to "Cd Ab". idx > 0 leaves a name starting with a
								// comma unchanged.
								string friendlyName = contact.FriendlyName.Trim();
								int idx = friendlyName.IndexOf(",");
								if (idx > 0)
								{
									int length = friendlyName.Length - (idx + 1);
									friendlyName = friendlyName.Substring((idx + 1), length) + " " + friendlyName.Substring(0, idx);

								} // if
								// Entry is login, then "#" and the name when withName is set, then
								// "#" and the state; the second entry might read ",login#Cd Ab#3".
								s = (((numberOfContactsNonSelfRetrieved++) == 0) ? "" : ",") + Utils.GetLoginFromSigninName(contact.SigninName) + (withName ? "#" + friendlyName.Trim() : "") + "#" + state;
							} // if
						}
						else if (((contact.Status == CommunicatorAPI.MISTATUS.MISTATUS_ONLINE) || (contact.Status == CommunicatorAPI.MISTATUS.MISTATUS_AWAY) || (contact.Status == CommunicatorAPI.MISTATUS.MISTATUS_IDLE) || (contact.Status == CommunicatorAPI.MISTATUS.MISTATUS_BE_RIGHT_BACK)))
						{
							// Without state, only ONLINE, AWAY, IDLE and BE_RIGHT_BACK contacts
							// are listed, as bare logins, for example "+USERS a,b".
							s = (((numberOfContactsNonSelfRetrieved++) == 0) ? "" : ",") + Utils.GetLoginFromSigninName(contact.SigninName);
						} // else if

						// s stays empty for skipped contacts, so appending it adds nothing.
						usersOnline += s;
					} // if
				} // foreach

				prefix = prefix + usersOnline;
			} // try
			catch (Exception exception)
			{
				Logger.Filelog("execution interrupted: " + exception.Message);
			} // catch

			return prefix;
		} // GetUsersMOC

		/// <summary>
		/// Expects "+SENDTEXT &lt;name&gt; ...#&lt;link1&gt;#&lt;link2&gt;" and starts a chat with
		/// the destination. For "+SENDTEXT user1 #\"u1\"#\"u2\"", the links become
		/// u1&amp;username=user1 and u2&amp;username=user1. They differ, so the two-link message is
		/// sent. Every malformed request is logged and dropped.
		/// </summary>
		private void SendText(string request)
		{
			try
			{
				if (Utils.IsInvalidString(request))
				{
					Logger.Filelog("error: invalid request");
					return;
				} // if

				// Refreshes the nickname and server used below, if a client exists.
				CheckAndSetClientData();

				char[] spaceSplitterChar = " ".ToCharArray();
				string[] istringParam = request.Trim().Split(spaceSplitterChar);
				// At least two space-separated tokens are required; the second is the destination
				// login.
				if (Utils.IsArrayWithSomeInvalidString(istringParam) || (istringParam.Length < 2))
				{
					Logger.Filelog("error: invalid request text [request=" + HidePasswordForLog(request) + "]");
					return;
				} // if

				if (!istringParam[0].Trim().ToUpper().Equals("+SENDTEXT".Trim().ToUpper()))
				{
					Logger.Filelog("error: invalid request beginning [request=" + HidePasswordForLog(request) + "]");
					return;
				} // if

				string destinationName = istringParam[1];
				string destinationSignInName = destinationName + "@" + m_myServer;
				Logger.Filelog("[destination = " + destinationSignInName + "]");

				char[] hashSplitterChar = "#".ToCharArray();
				string[] requestSplitted = request.Trim().Split(hashSplitterChar);
				// Splitting the whole request on '#' must yield exactly three parts, and the last
				// two are the links.
				if (Utils.IsArrayWithSomeInvalidString(requestSplitted) || (requestSplitted.Length != 3))
				{
					Logger.Filelog("error: invalid request body [request=" + HidePasswordForLog(request) + "]");
					return;
				} // if

				string linkToYes = requestSplitted[1];
				string linkToNo = requestSplitted[2];

				linkToYes = Utils.RemoveQuotesBeginEnd(linkToYes);
				linkToNo = Utils.RemoveQuotesBeginEnd(linkToNo);

				// Takes the text between the first double quote after "/PASSWORD" and the next
				// one. For /PASSWORD "pw", it appends &password=pw to both links.
				int iIndexOfCommandPassword = request.IndexOf("/PASSWORD");
				if (iIndexOfCommandPassword != -1)
				{
					int iPasswordIndex1 = request.IndexOf('"', iIndexOfCommandPassword);
					int iPasswordIndex2 = request.IndexOf('"', iPasswordIndex1 + 1);
					string stPassword = request.Substring(iPasswordIndex1 + 1, iPasswordIndex2 - iPasswordIndex1 - 1);

					linkToYes = linkToYes + "&password=" + stPassword;
					linkToNo = linkToNo + "&password=" + stPassword;
				}

				linkToYes = linkToYes + "&username=" + destinationName;
				linkToNo = linkToNo + "&username=" + destinationName;

				string message = null;
				// Equal links mean a single link is enough, so the shorter message is used.
				if (linkToYes.Equals(linkToNo))
				{
					message = "\n{0} is inviting you to a BELSATEC SESSION.\nTo accept and join it, please press over the next link:\n{1}";
					message = message.Replace("{0}", m_myCommunicatorNickname);
					message = message.Replace("{1}", linkToYes);
					// replace \n for Windows new line convention
					message = message.Replace("\n", Environment.NewLine);
				}
				else
				{
					message = "\n{0} is inviting you to a BELSATEC SESSION.\nTo accept and join it,\n   1) if you are on Corporate LAN, please press over the next link:\n   {1}\n   2) If you are on Internet, please press over the next link:\n   {2}";
					message = message.Replace("{0}", m_myCommunicatorNickname);
					message = message.Replace("{1}", linkToYes);
					message = message.Replace("{2}", linkToNo);
					// replace \n for Windows new line convention
					message = message.Replace("\n", Environment.NewLine);
				}

				// Newlines are escaped and passwords masked so the message logs on one line.
				Logger.Filelog("[messageToSend = " + HidePasswordForLog(message.Replace(Environment.NewLine, "\\n")) + "]");

				m_ChatManager.StartChat(destinationSignInName, "Belsatec Invitation", message);
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch
		} // SendText

		/// <summary>
		/// Masks two forms, case-insensitively: 'x /PASSWORD "pw"' becomes 'x /PASSWORD "***"', and
		/// "a&amp;password=pw&amp;username=u" becomes "a&amp;password=***&amp;username=u", where
		/// the value ends at '&amp;' or whitespace. Null or empty text is returned as is.
		/// </summary>
		private static string HidePasswordForLog(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			string hidden = Regex.Replace(text, "(/PASSWORD[^\"]*\")[^\"]*(\")", "$1***$2", RegexOptions.IgnoreCase);
			return Regex.Replace(hidden, "(&password=)[^&\\s]*", "$1***", RegexOptions.IgnoreCase);
		} // HidePasswordForLog

		/// <summary>
		/// Without a client, the request is dropped silently.
		/// </summary>
		private void ChangeState(string request)
		{
			if (IsCommunicatorOk())
			{
				ChangeStateMoc(request);
			}
		} // ChangeState

		/// <summary>
		/// Repeats the process, connection, client and sign-in checks of GetUsersMOC, then requires
		/// exactly "+WCF" plus "0" or "1". "+wcf 1" passes true to ChangePresenceMoc and "+WCF 0"
		/// passes false. Each failure throws, and the catch logs only the message.
		/// </summary>
		private void ChangeStateMoc(string request)
		{
			try
			{
				bool bCommunicatorProcessRunning = Utils.IsSomeProcessRunning(LOCAL_PROCESS_TO_DETECT);
				bool bIsProcessTcpConnectedToPort = Utils.IsProcessTcpConnectedToPort(PORT_WHERE_CONNECTED_TO_SERVER);

				if (!bCommunicatorProcessRunning)
				{
					ResetCommunicatorData();
					throw new Exception("warning: communicator not running. continue.");
				} // if

				if (!bIsProcessTcpConnectedToPort)
				{
					ResetCommunicatorData();
					throw new Exception("warning: communicator not logged in. continue.");
				} // if

				if (!IsCommunicatorOk())
				{
					CreateCommunicator();
				} // if

				if (!IsCommunicatorOk())
				{
					throw new Exception("warning: communicator not installed-and-running-properly.");
				} // if

				CheckAndSetMyCommunicatorData();
				if (m_MocClient.MyStatus == CommunicatorAPI.MISTATUS.MISTATUS_OFFLINE)
				{
					throw new Exception("warning: communicator not logged in. continue.");
				} // if

				if (Utils.IsInvalidString(request))
				{
					throw new Exception("error: empty invalid request [request=" + request + "]");
				} // if

				char[] spaceSplitterChar = " ".ToCharArray();
				string[] istringParam = request.Trim().Split(spaceSplitterChar);
				if (Utils.IsArrayWithSomeInvalidString(istringParam) || (istringParam.Length != 2))
				{
					throw new Exception("error: invalid splitted request [request=" + request + "]");
				} // if

				if (!istringParam[0].Trim().ToUpper().Equals("+WCF".Trim().ToUpper()))
				{
					throw new Exception("error: invalid request beginning [request=" + request + "]");
				} // if

				// Any value other than the exact strings "0" and "1" is refused, including " 1" or
				// "01".
				if (!istringParam[1].Equals("0") && !istringParam[1].Equals("1"))
				{
					throw new Exception("error: invalid new state value [request=" + request + "]");
				} // if

				m_PresenceManager.ChangePresenceMoc(istringParam[1].Equals("1"));
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: setting presence: " + e.Message);
			} // catch
		} // ChangeStateMoc

		private void DoTest()
		{
			Logger.Filelog("start");
			try
			{
				Logger.Filelog("status");
				Logger.Filelog("my status = " + m_MocClient.MyStatus);

				Logger.Filelog("signinname");
				Logger.Filelog("my signinname = " + m_MocClient.MySigninName);

				Logger.Filelog("contacts");
				string cstr;
				foreach (CommunicatorAPI.IMessengerContact contact in ((CommunicatorAPI.IMessenger3)m_MocClient).MyContacts as CommunicatorAPI.IMessengerContacts)
				{
					cstr = string.Format("{0} ({1})", contact.SigninName, contact.Status);
					if (!contact.IsSelf)
					{
						Logger.Filelog("contact: " + cstr);
					} // if
					else
					{
						Logger.Filelog("me: " + cstr);
					} // else
				} // foreach
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch
			Logger.Filelog("end");
		} // DoTest

		#endregion
		#region callbacks

		/// <summary>
		/// Refreshes cached sign-in data, which does nothing if the server is still cached.
		/// </summary>
		void Communicator_OnSignin(int hr)
		{
			Logger.Filelog("     <<<     start: [hr=" + hr + "]");
			CheckAndSetMyCommunicatorData();
		} // Communicator_OnSignin

		/// <summary>
		/// Clearing the server forces the next check to re-read the sign-in name after a later
		/// sign-in.
		/// </summary>
		void Communicator_OnSignout()
		{
			Logger.Filelog("     <<<     start");
			m_myServer = null;
		} // Communicator_OnSignout

		/// <summary>
		/// Hands the window handle and conversation to ChatManager; if the cast yields null, the
		/// HWND access throws and the exception is logged.
		/// </summary>
		void Communicator_OnIMWindowCreated(object pIMWindow)
		{
			try
			{
				// Purpose: we must detect if is necessary to send an automatic message to the friend to invite him/her in order to join our conference.
				CommunicatorAPI.IMessengerConversationWndAdvanced conversation = pIMWindow as CommunicatorAPI.IMessengerConversationWndAdvanced;
				m_ChatManager.SendInvitationIfChatCreated(conversation.HWND, conversation);
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch
		} // Communicator_OnIMWindowCreated

		/// <summary>
		/// A null conversation or an unreadable HWND ends the handler silently in the second try
		/// block; only a readable handle reaches RemoveInvitation.
		/// </summary>
		void Communicator_OnIMWindowDestroyed(object pIMWindow)
		{
			// trick: pIMWindow at this moment can not be unbox (returns null), and checksum fails
			CommunicatorAPI.IMessengerConversationWndAdvanced conversation = null;
			try
			{
				conversation = pIMWindow as CommunicatorAPI.IMessengerConversationWndAdvanced;
			}
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch

			// for very fast clicks (0.2 - 0.5 secs) conversation is null or hwnd is not accesible
			int conversation_hwnd = 0;
			try
			{
				conversation_hwnd = conversation.HWND;
			}
			catch (Exception)
			{
				return;
			}

			try
			{
				// if it's in the list of conversation windows, this window should be extracted from the chat manager
				m_ChatManager.RemoveInvitation(conversation_hwnd);
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch
		} // Communicator_OnIMWindowDestroyed

		/// <summary>
		/// Treats removing a contact like closing the window, so ChatManager drops the entry for
		/// that window's handle.
		/// </summary>
		void Communicator_OnIMWindowContactRemoved(object pContact, object pIMWindow)
		{
			try
			{
				Communicator_OnIMWindowDestroyed(pIMWindow);
			} // try
			catch (Exception e)
			{
				Logger.Filelog("error: " + e.ToString());
			} // catch
		} // Communicator_OnIMWindowContactRemoved

		#endregion

        #region Async Support

		/// <summary>
		/// Worker loop. Under the lock, it copies and clears the queue or, when the queue is empty,
		/// nulls m_MyThread and stops. Nulling under the same lock that SendMessageToMOC holds is
		/// what lets that method see the need for a new worker. Requests run outside the lock, so
		/// new commands can be queued meanwhile.
		/// </summary>
		private void ExecuteOperations()
		{
			bool bAbortExecution = false;
			do
			{
				// Thread-safe reading and copy
                ArrayList requestOperations = null;
                lock (m_arrayRequestOperationsLock)
				{
					if (m_arrayRequestOperations.Count > 0)
					{
                        // Snapshot of the queue: items added during this batch wait for the next
                        // pass, and order within the batch is preserved.
                        requestOperations = new ArrayList(m_arrayRequestOperations);
						m_arrayRequestOperations.Clear();
					}
					else
					{
						bAbortExecution = true;
						m_MyThread = null;
					} // else
				} // lock

				if (!bAbortExecution)
				{
                    foreach (RequestOperation requestOperation in requestOperations)
					{
                        RunRequest(requestOperation);
					} // foreach
				} // if

			} while (!bAbortExecution); // thread-safe loop
		} // ExecuteOperations

        /// <summary>
        /// FIFO queue of RequestOperation values, written by SendMessageToMOC and drained by
        /// ExecuteOperations, only under m_arrayRequestOperationsLock.
        /// </summary>
        private ArrayList m_arrayRequestOperations = new ArrayList();
        private object m_arrayRequestOperationsLock = new object();

        #endregion
    } // MOCPlugin
} // CommunicatorClient_COM
