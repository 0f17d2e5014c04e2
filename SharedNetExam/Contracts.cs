using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SharedNetExam.WCF
{
    /// <summary>
    /// An exam ticket: its questions, in the order they are shown.
    /// </summary>
    [DataContract]
    public class TicketContract
    {
        [DataMember]
        public List<QuestionContract> Questions { get; set; } = new List<QuestionContract>();

        /// <summary>
        /// Keeps the answers on the question numbered <paramref name="questionNum"/> and updates its state.
        /// </summary>
        public void AcceptAnswer(IEnumerable<AnswerContract> answers, int questionNum)
        {
            var question = Questions.FirstOrDefault(q => q.Num == questionNum);
            if (question == null)
            {
                return;
            }

            question.Answers = answers.ToList();
            question.UpdateState();
        }
    }

    public enum QuestionState
    {
        NotViewed = 0,
        Viewing = 1,
        Answered = 2,
    }

    [DataContract]
    public class QuestionContract
    {
        [DataMember]
        public Guid ID { get; set; }

        /// <summary>
        /// The place of the question in its ticket.
        /// </summary>
        [DataMember]
        public int Num { get; set; }

        /// <summary>
        /// The number of the question in the question base.
        /// </summary>
        [DataMember]
        public int QuestionNum { get; set; }

        [DataMember]
        public int BlockNum { get; set; }

        [DataMember]
        public Guid ImageId { get; set; }

        [DataMember]
        public bool IsViewNow { get; set; }

        [DataMember]
        public List<AnswerContract> Answers { get; set; } = new List<AnswerContract>();

        [DataMember]
        public QuestionState State { get; set; }

        /// <summary>
        /// Answered once an answer is chosen; otherwise Viewing while the question is on screen.
        /// </summary>
        public void UpdateState()
        {
            State = Answers != null && Answers.Any(a => a.IsSelected)
                ? QuestionState.Answered
                : IsViewNow ? QuestionState.Viewing : QuestionState.NotViewed;
        }
    }

    [DataContract]
    public class AnswerContract
    {
        [DataMember]
        public int Num { get; set; }

        [DataMember]
        public bool IsSelected { get; set; }
    }

    [DataContract]
    public class ImageContract
    {
        [DataMember]
        public Guid ID { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Who sits at a workstation.
    /// </summary>
    [DataContract]
    public class ClientInfo
    {
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// The server chooses the ticket; the workstation's own ticket requests are handed to the operator.
        /// </summary>
        [DataMember]
        public bool ExplicitTicket { get; set; }
    }

    [DataContract]
    public enum ClientTestingStatus
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Testing = 1,
        [EnumMember]
        Finished = 2,
    }

    [DataContract]
    public class TicketDetails
    {
    }
}

namespace SharedNetExam.WCF.Exceptions
{
    /// <summary>
    /// Fault detail for a call from a workstation that is not registered.
    /// </summary>
    [DataContract]
    public class ClientNotRegisteredException
    {
    }
}
