/*
 * Hosts the exam service in process over net.tcp on a free loopback port, and calls it through WCF
 * channels much as workstations do. The fixture is shared by every test in the class. So is the
 * server-side state, which the tests read and change through the static NetExamClientManager. For
 * that reason each test registers its own client ids and workstation names, and removes every
 * static event handler it added before it asserts. Tests that depend on time sleep or poll, and
 * those that use commands or tickets go through both the service calls and the server-side client
 * object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Forward.Toolkit.Extensions;
using NetExamService;
using NetExamService.Services.NetExam;
using NetExamServiceExample;
using SharedNetExam;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;
using SharedNetExam.WCF.Exceptions;
using Xunit;

namespace ExamCentre.Tests.Service
{
    /// <summary>
    /// Hosts the service the way the protected host factory does, wired as the example server wires it.
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        private readonly ServiceHost _host = new NetExamServiceHost();
        private readonly List<IClientChannel> _channels = new List<IClientChannel>();

        public ServiceHostFixture()
        {
            // The images folder under the base directory is what the image test later compares the
            // served bytes against.
            Program.Configure(new FolderImageAccessService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images")));
            // Port 0 lets the OS pick a free port. The listener only reads that port and is then
            // stopped, so the host can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = $"net.tcp://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/NetExamService";
            listener.Stop();
            // The host and Connect both use SrvParams.SrvBinding, so the two ends agree.
            _host.AddServiceEndpoint(typeof(INetExamService), SrvParams.SrvBinding, Address);
            // StartServices raises the host's session limits before it opens it; without them the tests' channels outnumber the default.
            typeof(ServiceManager).GetMethod("FixServiceParameters", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { _host });
            _host.Open();
        }

        public string Address { get; }

        /// <summary>
        /// Every channel stays open until the fixture ends, as a workstation's does: a channel left to the collector
        /// closes at a random moment, and Mono's listener can then reset a connection that arrives meanwhile.
        /// </summary>
        public INetExamService Connect()
        {
            var channel = new ChannelFactory<INetExamService>(SrvParams.SrvBinding, Address).CreateChannel();
            _channels.Add((IClientChannel)channel);
            return channel;
        }

        public void Dispose()
        {
            // Abort is used instead of Close, because Close throws on a faulted channel and waits
            // for a close handshake.
            _channels.ForEach(channel => channel.Abort());
            _host.Abort();
        }
    }

    public class NetExamServiceTests : IClassFixture<ServiceHostFixture>
    {
        private readonly ServiceHostFixture _fixture;

        public NetExamServiceTests(ServiceHostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, and returns without error on
        /// timeout; the caller's assertions then report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void WorkstationRegistersAnswersWhoIsAndUnregisters()
        {
            var service = _fixture.Connect();
            ClientInfo asked = null;
            ClientWhoIs whoIs = info => asked = info;
            NetExamClientManager.OnClientWhoIs += whoIs;

            // CanInitialize is true while id 1 is free and false once this workstation holds it.
            Assert.True(service.CanInitialize("1", "pc-1"));
            Assert.True(service.Initialize("1", "pc-1"));
            Assert.False(service.CanInitialize("1", "pc-1"));
            service.Ping();
            // ItIsMe raises OnClientWhoIs with the info sent, which the handler stores in asked.
            service.ItIsMe(new ClientInfo { ID = "1" });
            service.Unregister("1");

            NetExamClientManager.OnClientWhoIs -= whoIs;
            Assert.Equal("1", asked.ID);
            // After Unregister the manager no longer knows client 1.
            Assert.Null(NetExamClientManager.GetClient("1"));
        }

        [Fact]
        public void InitializeTakesOnlyNumbersFromOneToMaxConnections()
        {
            var service = _fixture.Connect();

            // 0 and 21 lie outside the accepted range, and "abc" is not a number; both the check
            // and the registration refuse them.
            foreach (var id in new[] { "0", "21", "abc" })
            {
                Assert.False(service.CanInitialize(id, "pc-range"));
                Assert.False(service.Initialize(id, "pc-range"));
            }

            // Id 20 with a blank workstation name is refused by CanInitialize.
            Assert.False(service.CanInitialize("20", " "));
        }

        [Fact]
        public void ActiveClientBlocksSecondConnectionAndIdleOneIsTakenOverThenSwept()
        {
            var service = _fixture.Connect();
            // The sweep raises the event on its own thread, after the client is gone.
            var dropped = new ConcurrentQueue<string>();
            ClinetDisconnect onDisconnect = client => dropped.Enqueue(client.ID);
            NetExamClientManager.OnClientDisconnect += onDisconnect;

            Assert.True(service.Initialize("2", "pc-2"));
            // While client 2 is active, another workstation cannot take its id.
            Assert.False(service.Initialize("2", "pc-other"));

            // A 50 ms threshold followed by a 100 ms sleep makes the client count as idle, and
            // pc-other can then take it over.
            NetExamClientManager.GetClient("2").InactivityThreshold = TimeSpan.FromMilliseconds(50);
            Thread.Sleep(100);
            Assert.True(service.Initialize("2", "pc-other"));

            // The ?. is needed because the sweep may already have removed the client. If it
            // hasn't, the short threshold lets the sweep remove it soon.
            NetExamClientManager.GetClient("2")?.Do(c => c.InactivityThreshold = TimeSpan.FromMilliseconds(50));
            WaitFor(() => NetExamClientManager.GetClient("2") == null && dropped.Contains("2"));
            NetExamClientManager.OnClientDisconnect -= onDisconnect;

            Assert.Null(NetExamClientManager.GetClient("2"));
            Assert.Contains("2", dropped);
        }

        [Fact]
        public void PcBansAddUpAndZeroBanLiftsThem()
        {
            var service = _fixture.Connect();
            // The first call opens the channel, which can take longer than the bans below last.
            service.Ping();

            NetExamClientManager.BanPC("pc-banned", TimeSpan.FromMilliseconds(600));
            NetExamClientManager.BanPC("pc-banned", TimeSpan.FromMilliseconds(600));
            // The two 600 ms bans add up to 1200 ms, so after 800 ms the workstation is still
            // refused.
            Thread.Sleep(800);
            Assert.False(service.Initialize("3", "pc-banned"));
            Thread.Sleep(600);
            // By now 1400 ms have passed, beyond the 1200 ms total, so registration succeeds.
            Assert.True(service.Initialize("3", "pc-banned"));
            // Unregistering frees id 3 for the checks below.
            service.Unregister("3");

            // A ban that ran out without a connection no longer shortens the next one.
            NetExamClientManager.BanPC("pc-banned", TimeSpan.FromMilliseconds(100));
            // After 1000 ms the 100 ms ban has long run out, and the 800 ms ban that follows
            // starts in full and refuses at once.
            Thread.Sleep(1000);
            NetExamClientManager.BanPC("pc-banned", TimeSpan.FromMilliseconds(800));
            Assert.False(service.Initialize("3", "pc-banned"));
            // A blank workstation identifier has no workstation ban to look up.
            Assert.True(service.Initialize("10", " "));

            NetExamClientManager.BanPC("pc-banned", TimeSpan.FromHours(1));
            Assert.False(service.Initialize("3", "pc-banned"));
            // A zero ban lifts the hour-long ban and whatever was added before it.
            NetExamClientManager.BanPC("pc-banned", TimeSpan.Zero);
            Assert.True(service.Initialize("3", "pc-banned"));
        }

        [Fact]
        public void TicketsComeFromTheFactoryUnlessTheTicketIsExplicit()
        {
            var service = _fixture.Connect();
            Assert.True(service.Initialize("4", "pc-4"));
            var client = NetExamClientManager.GetClient("4");
            var reregistered = false;
            ClientGetNewTicket onNewTicket = c => reregistered = c == client;
            NetExamClientManager.OnClientGetNewTicket += onNewTicket;

            var ticket = service.GetTicket("4");
            // The ticket factory's tickets have 3 questions, whether plain, random or bonus.
            Assert.Equal(3, ticket.Questions.Count);
            Assert.Equal(3, service.GetRandomTicket("4").Questions.Count);
            Assert.Equal(3, service.GetBonusTicket("4").Questions.Count);
            // Reregister raises OnClientGetNewTicket with the same client object that is
            // registered as 4.
            service.Reregister("4");
            NetExamClientManager.OnClientGetNewTicket -= onNewTicket;
            Assert.True(reregistered);
            Assert.NotNull(service.GetTicketDetails("4"));
            Assert.Equal(EServerVersion.Gibdd, service.GetServerVersion());
            Assert.InRange(service.ServerTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.False(string.IsNullOrEmpty(service.GetDBPasswd()));

            var requests = new List<string>();
            client.TicketRequest = () => requests.Add("ticket");
            client.RandomTicketRequest = () => requests.Add("random");
            // After data approved with ExplicitTicket, the ticket calls below return null and
            // instead call the client's TicketRequest and RandomTicketRequest, in the order of the
            // calls.
            client.RequestDataApprovement(new ClientInfo { ID = "4", ExplicitTicket = true });

            Assert.Null(service.GetTicket("4"));
            Assert.Null(service.GetRandomTicket("4"));
            Assert.Equal(new[] { "ticket", "random" }, requests);
        }

        [Fact]
        public void AnswersViewsBlocksAndStatusReachTheClient()
        {
            var service = _fixture.Connect();
            Assert.True(service.Initialize("5", "pc-5"));
            var client = NetExamClientManager.GetClient("5");
            var updates = 0;
            ClientUpdate onUpdate = id => updates += id == "5" ? 1 : 0;
            NetExamClientManager.OnClientUpdate += onUpdate;
            var statuses = new List<ClientTestingStatus>();
            ClientTestingStatusChanged onStatus = (c, status) => statuses.Add(status);
            NetExamClient.BroadcastClientTestingStatusChanged += onStatus;

            // Question index 1 is followed through viewing and answering on the server-side
            // ticket.
            var question = service.GetTicket("5").Questions[1];
            service.SetViewQuestion("5", question.ID, question.Num, false, true);
            Assert.Equal(QuestionState.Viewing, client.Ticket.Questions[1].State);
            service.SendUserAnswer("5", question.Num, false, new[] { new AnswerContract { Num = 2, IsSelected = true }, new AnswerContract { Num = 1 } });
            Assert.Equal(QuestionState.Answered, client.Ticket.Questions[1].State);
            // The answers are stored in the order they were sent, 2 and then 1, not sorted by
            // number.
            Assert.Equal(new[] { 2, 1 }, client.Ticket.Questions[1].Answers.Select(a => a.Num));

            service.GetBonusTicket("5");
            service.SendActiveBonusBlock("5", new List<int> { 1 });
            var changed = new List<string>();
            // The handler is added after the first bonus ticket, so only the second
            // GetBonusTicket's notifications are collected.
            client.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            service.GetBonusTicket("5");
            Assert.Contains(nameof(client.TicketActiveBlocks), changed);
            Assert.Equal(new[] { 1, 2 }, client.TicketActiveBlocks.Select(q => q.Num));
            var lesson = client.TicketActiveBlocksForLesson;
            // The lesson list always has 20 entries numbered 1 to 20. Entry 1 is the bonus
            // ticket's own question, and entry 2 has no image.
            Assert.Equal(Enumerable.Range(1, 20), lesson.Select(q => q.Num));
            Assert.Equal(client.TicketBonus.Questions[1], lesson[1]);
            Assert.Equal(Guid.Empty, lesson[2].ImageId);
            // Block 9 does not exist, so both views become null.
            service.SendActiveBonusBlock("5", new List<int> { 9 });
            Assert.Null(client.TicketActiveBlocks);
            Assert.Null(client.TicketActiveBlocksForLesson);

            Assert.False(client.IsInteracting);
            service.SendClientStatus("5", ClientTestingStatus.Testing);
            NetExamClientManager.OnClientUpdate -= onUpdate;
            NetExamClient.BroadcastClientTestingStatusChanged -= onStatus;
            Assert.True(client.IsInteracting);
            Assert.Contains(ClientTestingStatus.Testing, statuses);
            // The five calls for id 5 made after the handler was added raised the update event
            // five times in all; other ids' updates count zero.
            Assert.Equal(5, updates);
        }

        [Fact]
        public void ImagesOfTheTicketAreServedByIdAndHash()
        {
            var service = _fixture.Connect();
            Assert.True(service.Initialize("6", "pc-6"));
            var ticket = service.GetTicket("6");

            var hashes = service.GetImagesHashes("6", false);
            Assert.Equal(ticket.Questions.Select(q => q.ImageId), hashes);
            var images = service.EndGetImages(service.BeginGetImages("6", false, null, null));
            Assert.Equal(hashes, images.Select(i => i.ID));
            // Each served image must match the file in the images folder named by its Guid.
            Assert.All(images, image => Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", image.ID.ToString())), image.Data));
            Assert.Equal(hashes.Take(2), service.GetImage(hashes.Take(2).ToArray(), false).Select(i => i.ID));
            Assert.Equal(hashes.Skip(2), service.GetImagesByHash(hashes.Skip(2).ToArray()).Select(i => i.ID));
            // An empty id array gives an empty result, not an error.
            Assert.Empty(service.GetImage(new Guid[0], false));
        }

        [Fact]
        public void CommandsAreQueuedOnceAndDrainedByOnePoll()
        {
            var service = _fixture.Connect();
            Assert.True(service.Initialize("7", "pc-7"));
            var client = NetExamClientManager.GetClient("7");
            var resets = 0;
            client.ResetTimeoutRequest += (sender, e) => resets++;

            // Repeated commands are merged before the poll. Of two stop requests, the forced one
            // is kept, and of two timeouts, the later 2 minutes. The later student "7-b" wins, and
            // the two notices give one event. That makes four events.
            client.RequestStopExam(false);
            client.RequestStopExam(true);
            client.UpdateTimeout(TimeSpan.FromMinutes(1));
            client.UpdateTimeout(TimeSpan.FromMinutes(2));
            client.RequestDataApprovement(new ClientInfo { ID = "7" });
            client.RequestDataApprovement(new ClientInfo { ID = "7-b" });
            client.NotifySessionFinished();
            client.NotifySessionFinished();
            service.ResetTimer("7");

            var events = service.GetEvents("7");
            Assert.Equal(4, events.Length);
            Assert.True(events.OfType<InterruptExamEvent>().Single().Force);
            Assert.Equal(TimeSpan.FromMinutes(2), events.OfType<UpdateTimerEvent>().Single().Timeout);
            Assert.Equal("7-b", events.OfType<AssignStudentEvent>().Single().Student.ID);
            Assert.Single(events.OfType<SessionFinishedEvent>());
            // GetEvents empties the queue, so the second poll gets nothing.
            Assert.Empty(service.GetEvents("7"));
            // ResetTimer raised ResetTimeoutRequest on the client exactly once.
            Assert.Equal(1, resets);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShutdownOrCloseCommandUnregistersTheClient(bool switchPcOff)
        {
            var service = _fixture.Connect();
            var id = switchPcOff ? "8" : "9";
            Assert.True(service.Initialize(id, "pc-" + id));
            var client = NetExamClientManager.GetClient(id);

            if (switchPcOff)
            {
                // Both requests are made twice to show that they merge into one queued event.
                client.RequestShutdownPC();
                client.RequestShutdownPC();
            }
            else
            {
                client.RequestShutdown();
                client.RequestShutdown();
            }

            var events = service.GetEvents(id);
            Assert.Single(events);
            Assert.IsType(switchPcOff ? typeof(SwitchPCOffEvent) : typeof(CloseClientAppEvent), events[0]);
            // The client is already unregistered once the shutdown is requested, even though its
            // event is still queued.
            Assert.Null(NetExamClientManager.GetClient(id));
            // A new channel asking for the unregistered id receives the service's typed fault.
            Assert.Throws<FaultException<ClientNotRegisteredException>>(() => _fixture.Connect().GetEvents(id));
        }

        [Fact]
        public void StartServicesStopsAtTheProtectedHostFactory()
        {
            // StartServices calls the host factory by reflection, so the NullReferenceException
            // from the factory arrives wrapped in TargetInvocationException.
            var ex = Assert.Throws<TargetInvocationException>(() => ServiceManager.StartServices("net.tcp://localhost:1/"));

            Assert.IsType<NullReferenceException>(ex.InnerException);
            // The failed start leaves the service manager closed.
            Assert.False(ServiceManager.IsOpen);
        }
    }
}
