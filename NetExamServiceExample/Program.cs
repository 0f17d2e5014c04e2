/*
 * Hosts the exam service from the console, serving images stored as files in a folder. Configure
 * must run before StartServices: it sets the client limit and the image source. It also gives each
 * connecting client ticket factories that call BuildTicket, so a ticket is rebuilt from whatever
 * image files the folder holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forward.Toolkit.Patterns;
using NetExamService;
using SharedNetExam;
using SharedNetExam.WCF;

namespace NetExamServiceExample
{
    /// <summary>
    /// Images kept in a folder, one file an image, each named by its Guid.
    /// </summary>
    public class FolderImageAccessService : IImageAccessService
    {
        private readonly string _folder;

        public FolderImageAccessService(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Files whose names do not parse as a Guid are skipped, and the ids come back sorted,
        /// which fixes the question order in BuildTicket.
        /// </summary>
        public IEnumerable<Guid> ImageIds => Directory.GetFiles(_folder)
            .Select(Path.GetFileName)
            .Where(name => Guid.TryParse(name, out _))
            .Select(Guid.Parse)
            .OrderBy(id => id);

        /// <summary>
        /// Requested ids with no file behind them are dropped, so the list can be shorter than the
        /// array.
        /// </summary>
        public List<ImageContract> GetImages(Guid[] images) => images
            .Where(id => File.Exists(Path.Combine(_folder, id.ToString())))
            .Select(id => new ImageContract { ID = id, Data = File.ReadAllBytes(Path.Combine(_folder, id.ToString())) })
            .ToList();
    }

    /// <summary>
    /// Does the exam server's part in hosting the service: the client limit, the images, a ticket
    /// factory for each workstation that connects, and the start and stop of the service.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments are positional: the address first and the image folder second, each with
            // its default.
            var address = args.Length > 0 ? args[0] : "net.tcp://localhost:8735/";
            var folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");

            Configure(new FolderImageAccessService(folder));

            // A failed start prints the exception and returns 1; a normal run waits for Enter,
            // stops the services and returns 0.
            try
            {
                ServiceManager.StartServices(address);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"The service did not start: {ex}");
                return 1;
            }

            Console.WriteLine($"The service listens at {address}; press Enter to stop it.");
            Console.ReadLine();
            ServiceManager.StopServices();
            return 0;
        }

        public static void Configure(FolderImageAccessService images)
        {
            NetExamClientManager.Initialize(20, EServerVersion.Gibdd);
            ImageAccessServiceManager.ImageAccessService = images;
            NetExamClientManager.OnClientConnect += client =>
            {
                // Both factories build a fresh ticket on each Create, with new question ids.
                // Question i, counted from 0, gets BlockNum i / 2 + 1, so images 1 and 2 form
                // block 1 and image 3 starts block 2.
                client.TicketFactory = new LambdaFactory<TicketContract>(() => BuildTicket(images));
                client.BonusTicketFactory = new LambdaFactory<TicketContract>(() => BuildTicket(images));
                client.TicketDetails = new TicketDetails();
            };
        }

        /// <summary>
        /// One question an image, numbered from 1, two to a block.
        /// </summary>
        public static TicketContract BuildTicket(FolderImageAccessService images) => new TicketContract
        {
            Questions = images.ImageIds.Select((id, i) => new QuestionContract
            {
                ID = Guid.NewGuid(),
                Num = i + 1,
                QuestionNum = i + 1,
                BlockNum = i / 2 + 1,
                ImageId = id,
                Answers = { new AnswerContract { Num = 1 }, new AnswerContract { Num = 2 } },
            }).ToList(),
        };
    }
}
