/*
 * Declares the delegate types used to report client events: connection, disconnection, ticket
 * requests and testing-status changes carry the NetExamClient itself, ClientUpdate carries only
 * the client id, and ClientWhoIs carries a ClientInfo.
 */
using SharedNetExam.WCF;

namespace NetExamService
{
    public delegate void ClientGetNewTicket(NetExamClient client);

    public delegate void ClientGetNewRandomTicket(NetExamClient client);

    public delegate void ClientConnect(NetExamClient client);

    public delegate void ClinetDisconnect(NetExamClient client);

    public delegate void ClientUpdate(string clientId);

    public delegate void ClientTestingStatusChanged(NetExamClient client, ClientTestingStatus status);

    public delegate void ClientWhoIs(ClientInfo clientInfo);
}
