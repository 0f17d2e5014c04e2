/*
 * Server-to-workstation commands as data contracts. The KnownType list lets the serializer send
 * any listed subclass where an EventBase is declared; a subclass missing from it fails to
 * serialize. Each event carries only the data its command needs.
 */
using System;
using System.Runtime.Serialization;

namespace SharedNetExam.WCF.Events
{
    /// <summary>
    /// A command from the server that a workstation takes on its next poll.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UpdateTimerEvent))]
    [KnownType(typeof(AssignStudentEvent))]
    [KnownType(typeof(InterruptExamEvent))]
    [KnownType(typeof(CloseClientAppEvent))]
    [KnownType(typeof(SwitchPCOffEvent))]
    [KnownType(typeof(SessionFinishedEvent))]
    public abstract class EventBase
    {
    }

    [DataContract]
    public class UpdateTimerEvent : EventBase
    {
        /// <summary>
        /// The new timer value for the workstation.
        /// </summary>
        [DataMember]
        public TimeSpan Timeout { get; set; }
    }

    [DataContract]
    public class AssignStudentEvent : EventBase
    {
        /// <summary>
        /// Resolves to SharedNetExam.WCF.ClientInfo through the enclosing namespace.
        /// </summary>
        [DataMember]
        public ClientInfo Student { get; set; }
    }

    [DataContract]
    public class InterruptExamEvent : EventBase
    {
        /// <summary>
        /// Marks the interruption as forced.
        /// </summary>
        [DataMember]
        public bool Force { get; set; }
    }

    [DataContract]
    public class CloseClientAppEvent : EventBase
    {
    }

    [DataContract]
    public class SwitchPCOffEvent : EventBase
    {
    }

    [DataContract]
    public class SessionFinishedEvent : EventBase
    {
    }
}
