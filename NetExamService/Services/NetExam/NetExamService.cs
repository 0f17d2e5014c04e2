/*
 * Implements the exam service for one client session, and each session gets its own instance that
 * takes one call at a time. Almost every operation looks up the client by id through
 * NetExamClientManager and returns null, returns empty or does nothing when the id is unknown;
 * GetEvents is the exception and throws a fault instead. Operations that change client state, such
 * as answers, bonus blocks, status and question viewing, call ExecuteOnClientUpdate afterwards so
 * that listeners see the change. Image data comes from
 * ImageAccessServiceManager.ImageAccessService, using the image ids of the questions on the
 * client's main ticket or bonus ticket. Polled events are drained from the client's queue in
 * GetEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Forward.Toolkit.Async;
using Forward.Toolkit.Extensions;
using NLog;
using SharedNetExam;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;
using SharedNetExam.WCF.Exceptions;

namespace NetExamService.Services.NetExam
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true,
        UseSynchronizationContext = false
        )]
    class NetExamService : INetExamService
    {
        public static readonly ILogger Logger = LogManager.GetCurrentClassLogger();



        #region INetExamClientInfoSend Members


        public bool Initialize(string computerName, string pcUniqueID)
        {
            return NetExamClientManager.Initalize(computerName, pcUniqueID);
        }

        public bool CanInitialize(string computerName, string pcUniqueID)
        {
            return NetExamClientManager.CanInitialize(computerName, pcUniqueID);
        }

        public void Unregister(string computerName)
        {
            NetExamClientManager.Uninitalize(computerName);
        }

        public void ItIsMe(ClientInfo clientInfo)
        {
            NetExamClientManager.WhoIs(clientInfo);
        }

        void INetExamService.Ping()
        {
        }

        #endregion

        #region INetExamTicketContractSend Members

        /// <summary>
        /// The asynchronous pair wraps GetImages; EndGetImages casts the result back to the same
        /// AsyncResult type, so a different IAsyncResult gives null through the as-cast.
        /// </summary>
        public IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState)
        {
            return AsyncResult<List<ImageContract>>.RunAsyncTask(() => GetImages(id, bonusTicket), asyncState, callback);
        }

        public List<ImageContract> EndGetImages(IAsyncResult result)
        {
            return (result as AsyncResult<List<ImageContract>>).Return(x => x.Result, null);
        }

        /// <summary>
        /// Returns null for an unknown client, and an empty list when the chosen ticket is missing
        /// or has no questions; otherwise it returns the images for that ticket's question image
        /// ids.
        /// </summary>
        public List<ImageContract> GetImages(string id, bool bonusTicket)
        {
            var client = NetExamClientManager.GetClient(id);

            if (client == null)
            {
                return null;
            }

            var guids = (bonusTicket ? client.TicketBonus : client.Ticket).Return(t => t.Questions.Select(x => x.ImageId).ToArray(), null);

            if (guids != null && guids.Length > 0)
            {
                return ImageAccessServiceManager.ImageAccessService.GetImages(guids);
            }
            else
            {
                return new List<ImageContract>();
            }

        }

        /// <summary>
        /// Gives the same question image ids as GetImages without fetching any image data, so a
        /// caller can decide which images it still needs.
        /// </summary>
        public List<Guid> GetImagesHashes(string id, bool bonusTicket)
        {
            var client = NetExamClientManager.GetClient(id);

            return client == null 
                    ? null 
                    : (bonusTicket ? client.TicketBonus : client.Ticket)
                    .Return(t => t.Questions.Select(x => x.ImageId).ToList(), null);
        }

        /// <summary>
        /// Fetches images directly by the given ids and returns an empty list for a null or empty
        /// array.
        /// </summary>
        public List<ImageContract> GetImage(Guid[] guids, bool bonusTicket)
        {
            if (guids != null && guids.Length > 0)
            {
                return ImageAccessServiceManager.ImageAccessService.GetImages(guids);
            }
            else
            {
                return new List<ImageContract>();
            }
        }

        void INetExamService.ResetTimer(string id) => NetExamClientManager.ResetTimer(id);

        #endregion

        #region INetExamTicketContractSend Members

        public DateTime ServerTime
        {
            get { return DateTime.Now; }
        }



        /// <summary>
        /// Nothing happens if the client is unknown or has no main ticket, and that check applies
        /// to bonus answers as well.
        /// </summary>
        public void SendUserAnswer(string id, int questionNum, bool isBonus, IEnumerable<AnswerContract> answers)
        {
            var client = NetExamClientManager.GetClient(id);
            if (client == null)
            {
                return;
            }

            if (client.Ticket == null)
            {
                return;
            }

            if (isBonus == false)
            {
                // An array is passed on in the order it was sent, while any other sequence is
                // first sorted by Num; e.g. a List with Num 3 and 1 becomes [1, 3], but the array
                // [3, 1] stays as it is.
                var array = (answers as AnswerContract[]) ?? answers.OrderBy(item => item.Num).ToArray();
                if (client.Ticket != null)
                    client.Ticket.AcceptAnswer(array, questionNum);
                else
                    throw new Exception("Ticket is null!!!");
            }
            else
            {
                if (client.TicketBonus != null)
                    client.TicketBonus.AcceptAnswer(answers, questionNum);
                else
                    throw new Exception("TicketBonus is null");
            }

            NetExamClientManager.ExecuteOnClientUpdate(id);
        }

        /// <summary>
        /// Each call creates a new bonus ticket for the client and returns the client's
        /// TicketBonus.
        /// </summary>
        public TicketContract GetBonusTicket(string id)
        {
            var client = NetExamClientManager.GetClient(id);
            if (client == null)
            {
                return null;
            }
            client.CreateNewBonusTicket();

            return client.TicketBonus;
        }

        public void SendActiveBonusBlock(string id, List<int> blocks)
        {
            var client = NetExamClientManager.GetClient(id);

            if (client == null) return;

            // The client keeps the caller's list object itself, not a copy made here.
            client.Blocks = blocks;
            NetExamClientManager.ExecuteOnClientUpdate(id);
        }

        public void SendClientStatus(string id, ClientTestingStatus status)
        {
            NetExamClientManager.GetClient(id).Do(client =>
                {
                    client.ClientTestingStatus = status;

                    Logger.Debug("NetExamClient[{0}]: (SetClientStatus: {1})", id, client.ClientTestingStatus);

                    NetExamClientManager.ExecuteOnClientUpdate(id);
                }
            );
        }

        /// <summary>
        /// Raises the client's new-ticket event without creating a ticket itself.
        /// </summary>
        public void Reregister(string id)
        {
            var client = NetExamClientManager.GetClient(id);

            if (client == null) return;

            NetExamClientManager.ExecuteOnClientGetNewTicket(client);
        }

        public void SetViewQuestion(string id, Guid questionID, int questionNum, bool isBonus, bool value)
        {
            var client = NetExamClientManager.GetClient(id);

            if (client == null) return;

            // The question is matched on both ID and Num and taken from the bonus or main ticket
            // as isBonus asks; a missing ticket or no match leaves question null.
            var question = (!isBonus ? client.Ticket : client.TicketBonus)
                .Return(x => x.Questions.FirstOrDefault(q => q.ID == questionID && q.Num == questionNum), null);

            if (question != null)
            {
                // может быть несколько вопросов с одинаковыми ID!!! поэтому еще проверяем и Num
                question.IsViewNow = value;
                question.UpdateState();

                Logger.Debug(
                    "NetExamClient[{0}]: SetViewQuestion(questionNum == {1}, questionId == {2}, isBonus == {3}, value == {4})", id,
                    question.QuestionNum, questionID, isBonus, value);

                Trace.WriteLine($"NetExamClient[{id}]: SetViewQuestion(questionNum == {question.QuestionNum}, questionId == {questionID}, isBonus == {isBonus}, value == {value})");

            }

            // The update is raised even when no question matched.
            NetExamClientManager.ExecuteOnClientUpdate(id);
        }

        public TicketContract GetTicket(string id)
        {
            return ActionGetTicket(id, isRandomTicketRequest: false);
        }

        public TicketContract GetRandomTicket(string id)
        {
            return ActionGetTicket(id, isRandomTicketRequest: true);
        }

        /// <summary>
        /// When the client already holds an explicitly assigned ticket, no ticket is created: the
        /// request is passed on to the client as a new-ticket or random-ticket request, and null is
        /// returned. Otherwise a new ticket is created and returned, and a failure is logged and
        /// rethrown to the caller.
        /// </summary>
        private TicketContract ActionGetTicket(string id, bool isRandomTicketRequest)
        {
            var client = NetExamClientManager.GetClient(id);

            if (client == null)
            {
                return null;
            }

            if (client.Ticket != null && client.ExplicitTicket)
            {
                if (isRandomTicketRequest) client.NewRandomTicketRequest();
                else client.NewTicketRequest();

                return null;
            }

            try
            {
                client.CreateNewTicket();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }

            return client.Ticket;
        }


        public string GetDBPasswd()
        {
            return @"<DB_PASSWORD>";
        }

        #endregion



        #region INetExamService Members

        /// <summary>
        /// Unlike GetImage, passes the array on with no null or empty check.
        /// </summary>
        public List<ImageContract> GetImagesByHash(Guid[] imageHashes)
        {
            return ImageAccessServiceManager.ImageAccessService.GetImages(imageHashes);
        }

        /// <summary>
        /// An unknown id is logged and answered with a ClientNotRegisteredException fault rather
        /// than null.
        /// </summary>
        public EventBase[] GetEvents(string id)
        {
            var client = NetExamClientManager.GetClient(id);
            if (client == null)
            {
                Logger.Error("GetEvents ClientNotRegisteredException " + id);
                throw new FaultException<ClientNotRegisteredException>(new ClientNotRegisteredException());
            }

            var ret = GetEventsForClient(id).Return(
                events =>
                {
                    // Copying and clearing are both done while holding the list's lock, so every
                    // returned event is removed exactly once for code that locks the same list.
                    lock (events)
                    {
                        if (events.Any())
                        {
                            try
                            {
                                return events.ToArray();
                            }
                            finally
                            {
                                events.Clear();
                            }
                        }
                    }

                    return null;
                }, null);

            // An empty or missing queue gives an empty array, so callers never receive null.
            return ret ?? new EventBase[0];
        }

        public TicketDetails GetTicketDetails(string id)
        {
            return NetExamClientManager.GetClient(id).Return(x => x.TicketDetails, null);
        }

        public EServerVersion GetServerVersion()
        {
            return NetExamClientManager.ServerVersion;
        }

        #endregion

        /// <summary>
        /// Looks the client up again and returns its polled message list, or null for an unknown
        /// id.
        /// </summary>
        static List<EventBase> GetEventsForClient(string id)
        {
            return NetExamClientManager.GetClient(id).Return(x => x.PollMessages(), null);
        }

    }
}
