/*
 * Models one exam workstation on the server side: how recently it was active, its main and bonus
 * tickets with a block selection, and a queue of events the workstation collects by polling.
 * Server-side requests such as stopping the exam or shutting down add at most one event of each
 * type to the queue; a repeat request updates the event already queued. PollMessages drains the
 * queue and, when a close or power-off event is in the batch, unregisters the client through
 * NetExamClientManager. A status change raises the instance event and then the static broadcast.
 * Tickets come from factory delegates set from outside, which must be assigned before
 * CreateNewTicket or CreateNewBonusTicket is called.
 */
namespace NetExamService
{
    using Forward.Toolkit;
    using Forward.Toolkit.Extensions;
    using Forward.Toolkit.Patterns;

    using NLog;

    using SharedNetExam;
    using SharedNetExam.WCF;
    using SharedNetExam.WCF.Events;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class NetExamClient : NotifyableObject
    {
        #region Static and constants

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Notifies subscribers that broadcasts client testing status.
        /// </summary>
        public static event ClientTestingStatusChanged BroadcastClientTestingStatusChanged;


        /// <summary>
        /// Logs the change and raises the static event; with no subscribers the null-conditional
        /// call does nothing.
        /// </summary>
        private static void OnBroadcastClientTestingStatusChanged(NetExamClient cli, ClientTestingStatus status)
        {
            Logger.Debug($"NetExamClient[{cli.ID}].BroadcastStatusChanged: {status}");
            BroadcastClientTestingStatusChanged?.Invoke(cli, status);
        }

        #endregion

        #region Fields

        private readonly string _pcUniqueID;

        /// <summary>
        /// Set by RegisterActivity; IsOpened measures the time elapsed since this moment.
        /// </summary>
        private DateTime _lastActivityTime;
        private readonly string _id;
        private TicketContract _ticket;
        private TicketContract _bonusTicket;
        public TicketDetails TicketDetails;
        private List<int> _blocks;
        private ClientTestingStatus _clientTestingStatus;

        /// <summary>
        /// Outgoing events waiting for the next poll. The list also serves as the lock object for
        /// every read and write of the queue.
        /// </summary>
        private readonly List<EventBase> _messages = new List<EventBase>();
        public Action TicketRequest;
        public Action RandomTicketRequest;

        /// <summary>
        /// Notifies clients when new activity has been registered.
        /// </summary>
        public EventHandler ActivityRegistered = (sender, e) => { };

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// RegisterActivity runs first, so the client counts as open for the whole
        /// InactivityThreshold after construction, 10 seconds unless changed.
        /// </summary>
        public NetExamClient(string id, string pcUniqueID)
        {
            Logger.Debug("NetExamClient.ctor: {0}, {1}", id, pcUniqueID);
            RegisterActivity();
            InactivityThreshold = TimeSpan.FromSeconds(10);
            _id = id;
            _pcUniqueID = pcUniqueID;
            Logger.Info($"Client {id} with uid {_pcUniqueID} connected");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Stamps the current time and raises ActivityRegistered. It is called by the constructor,
        /// by status changes, by ticket creation and by every poll, so a workstation that keeps
        /// polling never times out.
        /// </summary>
        private void RegisterActivity()
        {
            _lastActivityTime = DateTime.Now;

            // Execute own notification.
            ActivityRegistered.InvokeSafe(this);
        }

        #endregion

        #region Events

        /// <summary>
        /// Notifies subscribers when timeout should be reset.
        /// </summary>
        public event EventHandler ResetTimeoutRequest;


        /// <summary>
        /// Notifies about client status changed.
        /// </summary>
        public event ClientTestingStatusChanged OnClientTestingStatusChanged;

        /// <summary>
        /// The status setter has already called RegisterActivity, so activity is stamped twice for
        /// each change. The instance handlers run before the static broadcast.
        /// </summary>
        private void ExecuteOnClientTestingStatusChanged(ClientTestingStatus status)
        {
            RegisterActivity();
            // First notifies private handler and then broadcasts.
            OnClientTestingStatusChanged?.Invoke(this, status);
            OnBroadcastClientTestingStatusChanged(this, status);
        }

        #endregion

        #region Properties

        public string ID => _id;

        public string UniquePCIndentifier => _pcUniqueID;

        /// <summary>
        /// Example: with a 10-second threshold and the last activity 12 seconds ago, 12 s &lt; 10 s
        /// is false, so the client is closed. The manager's once-a-second check then unregisters
        /// it.
        /// </summary>
        public bool IsOpened => DateTime.Now - _lastActivityTime < InactivityThreshold;

        public TimeSpan InactivityThreshold { get; set; }

        public TicketContract Ticket
        {
            get { return _ticket; }
            set
            {
                this.UpdateProperty(() => Ticket, ref _ticket, value,
                    () => Logger.Debug("NetExamClient[{0}]: Ticket changed", _id));
            }
        }

        public TicketContract TicketBonus
        {
            get { return _bonusTicket; }
            set
            {
                this.UpdateProperty(() => TicketBonus, ref _bonusTicket, value,
                    () =>
                    {
                        Logger.Debug("NetExamClient[{0}]: TicketBonus changed", _id);
                        // The block list itself did not change here; only the two views derived
                        // from the bonus ticket need a new notification.
                        OnBlocksChanged(notifyBlocksChanged: false);
                    });
            }
        }

        private void OnBlocksChanged(bool notifyBlocksChanged = true)
        {
            if (notifyBlocksChanged)
            {
                OnPropertyChanged(() => Blocks);
            }
            // The derived block views depend on both Blocks and TicketBonus, so they are
            // re-notified whenever the block list or the bonus ticket changes.
            OnPropertyChanged(() => TicketActiveBlocks);
            OnPropertyChanged(() => TicketActiveBlocksForLesson);
        }

        public List<int> Blocks
        {
            get => _blocks;
            set {
                this.UpdateProperty(() => Blocks, ref _blocks,
                    value,
                    () => OnBlocksChanged(notifyBlocksChanged: false));
            }
        }

        /// <summary>
        /// Keeps the bonus ticket's questions whose BlockNum is in the block list, in ticket order.
        /// Example: Blocks = [2] and questions with BlockNum 1, 2, 2 give the two block-2
        /// questions. The result is null, never empty, when either input is missing or nothing
        /// matches.
        /// </summary>
        public ObservableCollection<QuestionContract> TicketActiveBlocks
        {
            get
            {
                if ((_blocks == null) || (TicketBonus == null))
                {
                    return null;
                }
                var tmp = new ObservableCollection<QuestionContract>();

                foreach (QuestionContract tmpQuestion in TicketBonus.Questions)
                {
                    if (_blocks.Contains(tmpQuestion.BlockNum))
                    {
                        tmp.Add(tmpQuestion);
                    }
                }

                if (!tmp.Any())
                {
                    return null;
                }

                return tmp;
            }
        }

        /// <summary>
        /// Applies the same filter, sorts by Num and lays the matches out in exactly 20 slots
        /// numbered 1 to 20. A missing number gets a blank QuestionContract that carries only Num.
        /// Example: if only Num 3 and 7 match, the result has 20 items and only slots 3 and 7 are
        /// real questions. A match numbered outside 1 to 20 is dropped, and when two matches share
        /// a Num only the first is used.
        /// </summary>
        public ObservableCollection<QuestionContract> TicketActiveBlocksForLesson
        {
            get
            {
                if ((_blocks == null) || (TicketBonus == null))
                {
                    return null;
                }

                var tmp = TicketBonus.Questions.Where(q => _blocks.Contains(q.BlockNum)).OrderBy(q => q.Num).ToList();

                if (tmp.Any())
                {
                    var result = new ObservableCollection<QuestionContract>();

                    for (int i = 1; i <= 20; i++)
                    {
                        var q = tmp.FirstOrDefault(b => b.Num == i) ?? new QuestionContract() { Num = i };
                        result.Add(q);
                    }
                    return result;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets client testing status.
        /// </summary>
        public ClientTestingStatus ClientTestingStatus
        {
            get { return _clientTestingStatus; }
            set
            {
                // The callback stamps activity, raises the status events, and then notifies
                // IsInteracting, which is derived from this status.
                this.UpdateProperty(() => ClientTestingStatus, ref _clientTestingStatus, value,
                    () =>
                    {
                        RegisterActivity();
                        ExecuteOnClientTestingStatusChanged(value);
                        OnPropertyChanged(() => IsInteracting);
                        OnPropertyChanged(() => ClientTestingStatus);
                        Logger.Debug("NetExamClient[{0}]: ClientTestingStatus changed: {1}", _id, value);
                    });
            }
        }

        /// <summary>
        /// True for every status except None.
        /// </summary>
        public bool IsInteracting => _clientTestingStatus != ClientTestingStatus.None;

        #endregion

        #region Methods

        /// <summary>
        /// Removal goes through the manager. A second call finds nothing to remove and raises no
        /// disconnect event.
        /// </summary>
        public void Unregister()
        {
            Logger.Debug("NetExamClient[{0}].Unregister()", _id);
            NetExamClientManager.Uninitalize(this);
        }

        /// <summary>
        /// Only raises ResetTimeoutRequest; it does not stamp activity, so it does not extend
        /// IsOpened.
        /// </summary>
        internal void ResetTimeout()
        {
            Logger.Debug("NetExamClient[{0}].ResetTimeout()", _id);
            this.ResetTimeoutRequest.InvokeSafe(this, EventArgs.Empty);
        }

        public LambdaFactory<int, TicketContract> BlockFactory
        {
            get; set;
        }

        public LambdaFactory<TicketContract> TicketFactory
        {
            get; set;
        }

        public LambdaFactory<TicketContract> BonusTicketFactory
        {
            get; set;
        }

        /// <summary>
        /// Throws NullReferenceException if TicketFactory has not been assigned. The new ticket
        /// then goes through the Ticket setter.
        /// </summary>
        internal void CreateNewTicket()
        {
            Logger.Debug("NetExamClient[{0}].CreateNewTicket()", _id);
            RegisterActivity();
            Ticket = TicketFactory.Create();
            Logger.Debug("NetExamClient[{0}].CreateNewTicket() ended", _id);
        }

        public bool ExplicitTicket { get; set; }

        internal void CreateNewBonusTicket()
        {
            Logger.Debug("NetExamClient[{0}].CreateNewBonusTicket()", _id);
            RegisterActivity();
            TicketBonus = BonusTicketFactory.Create();
            Logger.Debug("NetExamClient[{0}].CreateNewBonusTicket() ended", _id);
        }

        /// <summary>
        /// Copying and clearing under the lock delivers each queued event once, even when requests
        /// arrive at the same time. The batch is still returned after a close or power-off event
        /// triggers Unregister, so the workstation receives that event. Unregister runs while the
        /// queue lock is held and then takes the manager's registry lock.
        /// </summary>
        public List<EventBase> PollMessages()
        {
            lock (_messages)
            {
                var tmpMessagesToReturn = _messages.ToList();
                _messages.Clear();
                RegisterActivity();

                if (tmpMessagesToReturn.OfType<SwitchPCOffEvent>().Any() || tmpMessagesToReturn.OfType<CloseClientAppEvent>().Any())
                {
                    Logger.Debug(tmpMessagesToReturn.OfType<SwitchPCOffEvent>().Any()
                        ? $"NetExamClient[{_id}].PollMessages() SwitchPCOffEvent"
                        : $"NetExamClient[{_id}].PollMessages() CloseClientAppEvent");

                    this.Unregister();
                }

                return tmpMessagesToReturn;
            }
        }

        /// <summary>
        /// Coalesces the requests: only the latest timeout stays queued. Example: calls with 30 s
        /// and then 45 s before a poll deliver a single UpdateTimerEvent with 45 s.
        /// </summary>
        public void UpdateTimeout(TimeSpan timeoutForClient)
        {
            Logger.Trace($"UpdateTimeout {timeoutForClient}");
            lock (_messages)
            {
                var evnt = _messages.OfType<UpdateTimerEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new UpdateTimerEvent();
                    _messages.Add(evnt);
                }

                evnt.Timeout = timeoutForClient;
            }
        }

        /// <summary>
        /// The log line uses the ID from clientInfo, not this client's ID. ExplicitTicket is copied
        /// at the same moment the student event is queued.
        /// </summary>
        public void RequestDataApprovement(ClientInfo clientInfo)
        {
            Logger.Debug("NetExamClient[{0}].RequestDataApprovement()", clientInfo.ID);
            lock (_messages)
            {
                var evnt = _messages.OfType<AssignStudentEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new AssignStudentEvent();
                    _messages.Add(evnt);
                }

                evnt.Student = clientInfo;

                ExplicitTicket = clientInfo.ExplicitTicket;
            }
        }

        /// <summary>
        /// A later call overwrites Force on the event that is still queued, so the last value
        /// before the poll wins.
        /// </summary>
        public void RequestStopExam(bool force)
        {
            Logger.Debug("NetExamClient[{0}].RequestStopExam(), force == {1}", _id, force);
            lock (_messages)
            {
                var evnt = _messages.OfType<InterruptExamEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new InterruptExamEvent();
                    _messages.Add(evnt);
                }

                evnt.Force = force;
            }
        }

        public void RequestShutdown()
        {
            Logger.Debug("NetExamClient[{0}].RequestShutdown()", _id);
            lock (_messages)
            {
                var evnt = _messages.OfType<CloseClientAppEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new CloseClientAppEvent();
                    _messages.Add(evnt);
                }
            }
        }

        /// <summary>
        /// A queued event is reused; otherwise a new one is created. Either way it is added through
        /// AddIfUnique rather than Add.
        /// </summary>
        public void RequestShutdownPC()
        {
            Logger.Debug("NetExamClient[{0}].RequestShutdownPC()", _id);
            lock (_messages)
            {
                var evnt = _messages.OfType<SwitchPCOffEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new SwitchPCOffEvent();
                }

                _messages.AddIfUnique(evnt);
            }
        }

        public void NotifySessionFinished()
        {
            Logger.Debug("NetExamClient[{0}].NotifySessionFinished()", _id);
            lock (_messages)
            {
                var evnt = _messages.OfType<SessionFinishedEvent>().FirstOrDefault();
                if (evnt == null)
                {
                    evnt = new SessionFinishedEvent();
                    _messages.Add(evnt);
                }
            }
        }

        /// <summary>
        /// Forwards to whatever delegate was assigned to TicketRequest; InvokeSafe is used because
        /// it may be unset.
        /// </summary>
        internal void NewTicketRequest()
        {
            Logger.Debug("NetExamClient[{0}].NewTicketRequest()", _id);
            TicketRequest.InvokeSafe();
        }

        internal void NewRandomTicketRequest()
        {
            Logger.Debug("NetExamClient[{0}].NewRandomTicketRequest()", _id);
            RandomTicketRequest.InvokeSafe();
        }

        #endregion
    }
}
