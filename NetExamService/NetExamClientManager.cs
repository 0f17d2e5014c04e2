/*
 * Keeps a case-insensitive registry of connected NetExamClient objects keyed by client id. It
 * admits a connection only when the id is numeric and between 1 and MaxConnections, and when
 * neither the id nor the workstation has an active time-limited ban. Client activity reaches the
 * application through static events. The static constructor starts a background worker that wakes
 * every second and unregisters any client whose IsOpened is false, which raises
 * OnClientDisconnect. MaxConnections starts at 0 and every id is rejected until Initialize sets
 * it.
 */
namespace NetExamService
{
    using Forward.Toolkit.Extensions;

    using NLog;

    using SharedNetExam;
    using SharedNetExam.WCF;
    using SharedNetExam.WCF.Events;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    public static class NetExamClientManager
    {
        #region Static and constants

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static int MaxConnections { get; set; }

        public static EServerVersion ServerVersion { get; set; }

        /// <summary>
        /// Notifies subscribers when a client connects.
        /// </summary>
        public static event ClientConnect OnClientConnect;

        /// <summary>
        /// Notifies subscribers when a client disconnects.
        /// </summary>
        public static event ClinetDisconnect OnClientDisconnect;

        /// <summary>
        /// Notifies subscribers when a client requests info about itself.
        /// </summary>
        public static event ClientWhoIs OnClientWhoIs;
        public static event ClientUpdate OnClientUpdate;
        public static event ClientGetNewTicket OnClientGetNewTicket;
        public static event ClientGetNewRandomTicket OnClientGetNewRandomTicket;

        #endregion

        #region Fields

        /// <summary>
        /// Maps a ban key to the time the ban ends. Workstation keys carry a PC: prefix so they
        /// cannot clash with the bare numeric client-id keys.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _banStorage = new Dictionary<string, DateTime>();

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// The static field initializer for _clientStateChecker runs before this body, so the
        /// worker exists here. The checker loop starts the first time the class is used.
        /// </summary>
        static NetExamClientManager()
        {
            _clients = new(StringComparer.CurrentCultureIgnoreCase);
            _clientStateChecker.DoWork += ClientStateCheckerOnDoWork;
            _clientStateChecker.RunWorkerAsync();
        }

        #endregion

        #region Public methods

        public static void Initialize(int maxConnections, EServerVersion serverVersion)
        {
            MaxConnections = maxConnections;
            ServerVersion = serverVersion;
        }

        /// <summary>
        /// Never returns, so the worker occupies its thread for the life of the process.
        /// </summary>
        private static void ClientStateCheckerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            while (true)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                CheckClientStates();
            }
        }

        /// <summary>
        /// Sequence number that appears only in the update log lines.
        /// </summary>
        private static int logCounter;

        internal static void ExecuteOnClientUpdate(string id)
        {
            Logger.Debug($">>>>>> [{logCounter++}] client.OnUpdate(Id: {id})");

            NetExamClientManager.OnClientUpdate.InvokeSafe(id);
        }

        internal static void ExecuteOnClientGetNewTicket(NetExamClient client)
        {
            Logger.Debug($">>>>>> client.OnGetNewTicket(Id: {client.ID})");

            NetExamClientManager.OnClientGetNewTicket.InvokeSafe(client);
        }

        internal static void ExecuteOnClientGetNewRandomTicket(NetExamClient client)
        {
            Logger.Debug($">>>>>> client.OnGetNewRandomTicket(Id: {client.ID})");
            NetExamClientManager.OnClientGetNewRandomTicket.InvokeSafe(client);
        }

        public static void InvokeOnClientConnectEvent(NetExamClient client)
        {
            Logger.Debug("InvokeOnClientConnectEvent: client Id {0}", client.ID);

            Trace.WriteLine($">>>>>> client.OnConnect(Id: {client.ID})");
            OnClientConnect.InvokeSafe(client);
        }

        public static void InvokeOnClientDisconnectEvent(NetExamClient client)
        {
            Logger.Debug("InvokeOnClientDisconnectEvent: client Id {0}", client.ID);

            OnClientDisconnect.InvokeSafe(client);

        }

        private static readonly Dictionary<string, NetExamClient> _clients;

        private static readonly BackgroundWorker _clientStateChecker = new BackgroundWorker();

        #endregion

        #region Properties

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while clients connect
        /// and disconnect.
        /// </summary>
        public static IEnumerable<NetExamClient> Clients
        {
            get
            {
                lock (_clients)
                {
                    return _clients.Values.ToList();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A blank identifier yields null, and callers treat null as having no workstation ban to
        /// check or remove.
        /// </summary>
        private static string GetBanKeyForPC(string uniquePCIdentifier)
        {
            if (string.IsNullOrWhiteSpace(uniquePCIdentifier)) return null;

            return $"PC:{uniquePCIdentifier}";
        }

        /// <summary>
        /// Extends a running ban instead of restarting it. Example: 5 minutes left plus a 10-minute
        /// ban ends 15 minutes from now; an expired or absent ban starts from now. A zero or
        /// negative time lifts the ban.
        /// </summary>
        public static void BanPC(string uniquePCIdentifier, TimeSpan banTime)
        {
            Logger.Debug("BanClient: cli/uid:{0}", uniquePCIdentifier);

            if (string.IsNullOrWhiteSpace(uniquePCIdentifier)) return;

            if (banTime <= TimeSpan.Zero)
            {
                RemovePCBan(uniquePCIdentifier);
                return;
            }

            var key = GetBanKeyForPC(uniquePCIdentifier);

            var banEnd = _banStorage.GetValueOrDefault(key, DateTime.Now);
            _banStorage[key] = (banEnd > DateTime.Now ? banEnd : DateTime.Now).Add(banTime);
        }

        private static void RemovePCBan(string uniquePCIdentifier)
        {
            Logger.Debug("RemoveBan: cli/uid:{0}", uniquePCIdentifier);

            var key = GetBanKeyForPC(uniquePCIdentifier);

            if (key != null) _banStorage.Remove(key);
        }

        private static void RemoveBan(string clientId)
        {
            Logger.Debug("RemoveBan: clientId {0}", clientId);

            _banStorage.Remove(clientId);
        }

        /// <summary>
        /// Returns true when the client is admitted. Example with MaxConnections 20: "21" fails the
        /// range check. "05" passes as 5 but is stored under the key "05", separate from "5". An
        /// open client with the same id, or an active ban, gives false and the "already registered"
        /// warning. A closed client is reused rather than replaced, and the connect event is raised
        /// again.
        /// </summary>
        internal static bool Initalize(string clientId, string pcUniqueID)
        {
            Logger.Info("Initalize: clientId: {0}", clientId);
            Trace.WriteLine($">>>>> Initalize: client {clientId}");

            if (!int.TryParse(clientId, out int clientNumber)) return false;

            if (clientNumber < 1 || clientNumber > MaxConnections)
            {
                Logger.Warn($"Failed: client id {clientNumber} is out of range, MaxConnections {MaxConnections}");
                return false;
            }

            NetExamClient servClient;
            lock (_clients)
            {
                _clients.TryGetValue(clientId, out servClient);
            }

            if (servClient == null || !servClient.IsOpened)
            {
                // Check bans: the connection is allowed only while neither the client's nor the
                // workstation's ban is active.
                var pcBanKey = GetBanKeyForPC(pcUniqueID);
                // A ban blocks only while now is before its end time. Example: a ban ending at
                // 10:00 checked at 10:01 lets the client through. A null workstation key skips the
                // second check.
                if ((!_banStorage.TryGetValue(clientId, out var banDateTime) || (DateTime.Now > banDateTime))
                    && ((pcBanKey == null) || !_banStorage.TryGetValue(pcBanKey, out banDateTime)
                        || (DateTime.Now > banDateTime)))
                {
                    // Both bans are known to be absent or expired at this point, so their entries
                    // are dropped.
                    RemoveBan(clientId);
                    RemovePCBan(pcUniqueID);

                    if (servClient == null)
                    {
                        servClient = new NetExamClient(clientId, pcUniqueID);

                        lock (_clients)
                        {
                            // Lookup and insert are in separate lock sections, and the indexer
                            // overwrites any entry added in between.
                            _clients[servClient.ID] = servClient;
                        }
                    }
                    else
                    {
                        Trace.WriteLine(
                            $">>>>>>> Initialize: client {servClient.ID} is registered, isOpen: {servClient.IsOpened}");
                    }

                    InvokeOnClientConnectEvent(servClient);

                    return true;
                }
            }

            Logger.Warn("Initalize: cli{0} already registered", servClient?.ID ?? clientId);

            return false;
        }

        /// <summary>
        /// Removes under the lock and raises the disconnect event outside it, and only when an
        /// entry was actually removed.
        /// </summary>
        public static void Uninitalize(NetExamClient client)
        {
            Logger.Info("Uninitalize: cli{0}", client.ID);

            bool removed;
            lock (_clients)
            {
                removed = _clients.Remove(client.ID);
            }

            if (removed)
            {
                InvokeOnClientDisconnectEvent(client);

                Trace.WriteLine($"Client {client.ID} unregistered");
            }
        }

        internal static void WhoIs(ClientInfo clientInfo)
        {
            Trace.WriteLine($">>>>>>> client.OnWhoIs(id: {clientInfo.ID})");

            OnClientWhoIs.InvokeSafe(clientInfo);
        }

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        internal static void ResetTimer(string id)
        {
            NetExamClient client;
            lock (_clients)
            {
                client = _clients.GetValueOrDefault(id);
            }
            client?.Do(x => x.ResetTimeout());
        }

        public static NetExamClient GetClient(string id)
        {
            NetExamClient tmpClient;
            lock (_clients)
            {
                tmpClient = _clients.GetValueOrDefault(id);
            }
            if (tmpClient == null)
            {
                Logger.Warn("NetExamClient.GetClient({0}) == null", id);
            }
            return tmpClient;
        }

        /// <summary>
        /// Despite the parameter name, the value is used as the client-id key.
        /// </summary>
        internal static void Uninitalize(string computerName)
        {
            var client = GetClient(computerName);
            if (client != null)
            {
                Logger.Debug("Uninitalize({0} ,{1})", client.ID, computerName);
                client.Unregister();
            }
        }

        /// <summary>
        /// Applies the same id and open-client checks as Initalize, without the ban checks. Unlike
        /// Initalize, it also rejects a blank workstation identifier.
        /// </summary>
        internal static bool CanInitialize(string computerName, string pcUniqueID)
        {
            if (string.IsNullOrWhiteSpace(pcUniqueID)) return false;

            if (!int.TryParse(computerName, out int clientNumber)
                || (clientNumber < 1)
                || (clientNumber > MaxConnections))
            {
                return false;
            }

            lock (_clients)
            {
                return !_clients.TryGetValue(computerName, out var client) || !client.IsOpened;
            }
        }

        /// <summary>
        /// Works on a snapshot because Unregister calls back into Uninitalize, which removes
        /// entries under the same lock.
        /// </summary>
        private static void CheckClientStates()
        {
            IEnumerable<NetExamClient> toCheck;
            lock (_clients)
            {
                toCheck = _clients.Values.ToList();
            }

            foreach (var client in toCheck)
            {
                if (!client.IsOpened)
                {
                    Logger.Warn("CheckClientStates timeout: Adjust client testing status to None. ({0})", client.ID);
                    client.Unregister();
                }
            }
        }

        #endregion
    }
}
