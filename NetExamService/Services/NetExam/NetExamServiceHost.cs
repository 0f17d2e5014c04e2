/*
 * Hosts NetExamService under the service name NetExamService; Create, which ServiceManager finds
 * by reflection, invokes Module.method to obtain a HostFactory and returns the host it builds.
 */
using System.ServiceModel;

namespace NetExamService.Services.NetExam
{
    [ServiceHostConfiguration(ServiceName = "NetExamService")]
    class NetExamServiceHost : NetServiceHost<NetExamService>
    {
        public static ServiceHost Create()
        {
            var factory = (HostFactory)Module.method.Invoke(Module.type, new object[] { "3104562" });
            return factory();
        }

        public delegate ServiceHost HostFactory();

        internal class n
        {
        }
    }
}
