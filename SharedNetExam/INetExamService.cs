/*
 * Declares the WCF contract that an exam workstation calls on the exam server, grouped into
 * registration, tickets and their images, answers and progress, and polling for server commands as
 * events. Sessions are allowed but not required, so whether calls share a session depends on the
 * binding in use. GetEvents is the only operation that declares a fault.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SharedNetExam.WCF.Events;
using SharedNetExam.WCF.Exceptions;

namespace SharedNetExam.WCF
{
    /// <summary>
    /// What an exam workstation calls on the exam server.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface INetExamService
    {
        #region Registration

        [OperationContract]
        bool Initialize(string computerName, string pcUniqueID);

        [OperationContract]
        bool CanInitialize(string computerName, string pcUniqueID);

        [OperationContract]
        void Unregister(string computerName);

        [OperationContract]
        void ItIsMe(ClientInfo clientInfo);

        [OperationContract]
        void Ping();

        #endregion

        #region Tickets and images

        /// <summary>
        /// AsyncPattern makes this method and EndGetImages one operation, GetImages, on the wire.
        /// The server may complete it later, and a client may still call it synchronously.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState);

        /// <summary>
        /// This method has no attribute of its own. WCF finds it by name as the end half of
        /// BeginGetImages.
        /// </summary>
        List<ImageContract> EndGetImages(IAsyncResult result);

        [OperationContract]
        List<Guid> GetImagesHashes(string id, bool bonusTicket);

        [OperationContract]
        List<ImageContract> GetImage(Guid[] guids, bool bonusTicket);

        [OperationContract]
        List<ImageContract> GetImagesByHash(Guid[] imageHashes);

        [OperationContract]
        void ResetTimer(string id);

        /// <summary>
        /// The attribute is on the getter, so the operation is named after the accessor,
        /// get_ServerTime.
        /// </summary>
        DateTime ServerTime { [OperationContract] get; }

        [OperationContract]
        TicketContract GetTicket(string id);

        [OperationContract]
        TicketContract GetRandomTicket(string id);

        [OperationContract]
        TicketContract GetBonusTicket(string id);

        [OperationContract]
        void Reregister(string id);

        [OperationContract]
        TicketDetails GetTicketDetails(string id);

        [OperationContract]
        EServerVersion GetServerVersion();

        [OperationContract]
        string GetDBPasswd();

        #endregion

        #region Answers and progress

        [OperationContract]
        void SendUserAnswer(string id, int questionNum, bool isBonus, IEnumerable<AnswerContract> answers);

        [OperationContract]
        void SetViewQuestion(string id, Guid questionID, int questionNum, bool isBonus, bool value);

        [OperationContract]
        void SendActiveBonusBlock(string id, List<int> blocks);

        [OperationContract]
        void SendClientStatus(string id, ClientTestingStatus status);

        #endregion

        #region Server commands

        /// <summary>
        /// The server can send ClientNotRegisteredException as a typed fault, which a WCF client
        /// receives as FaultException of that type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ClientNotRegisteredException))]
        EventBase[] GetEvents(string id);

        #endregion
    }
}
