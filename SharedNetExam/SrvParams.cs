using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace SharedNetExam
{
    /// <summary>
    /// Connection parameters shared by the exam service and its workstations.
    /// </summary>
    public static class SrvParams
    {
        /// <summary>
        /// net.tcp without security, with quotas large enough for a ticket's images.
        /// </summary>
        public static Binding SrvBinding => new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = int.MaxValue,
            MaxBufferSize = int.MaxValue,
            MaxBufferPoolSize = int.MaxValue,
            ReaderQuotas = XmlDictionaryReaderQuotas.Max,
            SendTimeout = TimeSpan.FromMinutes(5),
            ReceiveTimeout = TimeSpan.FromMinutes(20),
        };
    }

    /// <summary>
    /// The kind of exams the server holds.
    /// </summary>
    public enum EServerVersion
    {
        Gibdd = 0,
        Gims = 1,
    }
}
