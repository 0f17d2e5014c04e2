/*
 * Builds, configures, opens and closes the WCF service hosts of the process, one for each type in
 * _hostTypes. StartServices turns each type into a ServiceHost through CreateServiceHostObject,
 * which uses GetServiceArguments to work out the endpoint address and contract, and then applies
 * throttling limits before opening the host. All opened hosts are kept in _hosts, which is also
 * the lock shared by StartServices, StopServices and IsOpen. The static constructor hooks process
 * exit so that the hosts are closed when the process ends. The same file also holds the CloseSafe
 * extension and a contract behavior that runs posted dispatch work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Forward.Toolkit.Extensions;
using NetExamService.Properties;
using NetExamService.Services;
using NetExamService.Services.NetExam;
using NLog;
using SharedNetExam;

namespace NetExamService
{
    public static class ServiceManager
    {
        #region Put your service types in this array

        /// <summary>
        /// Each entry must be a ServiceHost subclass; StartServices creates and opens one host per
        /// entry, in array order.
        /// </summary>
        private static readonly Type[] _hostTypes = {typeof(NetExamServiceHost)};
        /// <summary>
        /// Holds only hosts whose Open succeeded; it doubles as the lock object, so start, stop and
        /// the IsOpen check never interleave.
        /// </summary>
        private static readonly List<ServiceHost> _hosts = new List<ServiceHost>();
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True for OS versions below 6.0, e.g. 5.1 gives true and 6.1 gives false; it picks how
        /// the certificate is loaded.
        /// </summary>
        private static bool IsWindowsXP
        {
            get { return Environment.OSVersion.Version < new Version(6, 0); }
        }

        #endregion


        #region constructor

        /// <summary>
        /// Runs once, before the class is first used, so every host that was started is closed
        /// through StopServices when the process exits.
        /// </summary>
        static ServiceManager()
        {
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        #endregion


        #region event handlers

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            StopServices();
        }

        #endregion


        #region service name getters

        /// <summary>
        /// Creates an instance of the ServiceHost class without starting the service.
        /// </summary>
        /// <param name="type">The service type (must be derived from <see cref="System.ServiceModel.ServiceHost"/>)</param>
        /// <param name="hostString">The host string</param>
        static private ServiceHost CreateServiceHostObject(Type type, string hostString)
        {
            // args holds the endpoint address string, the service or contract type, and the
            // IsLongRunning flag, in that order.
            var args = GetServiceArguments(type, hostString);

            ServiceHost host;
            try
            {
                // A public static Create method on the host type is preferred over the
                // parameterless constructor; NetExamServiceHost provides one.
                var method = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
                host = (ServiceHost)(method == null ? Activator.CreateInstance(type) : method.Invoke(null, null));
            }
            catch (MissingMemberException)
            {
                host = (ServiceHost)Activator.CreateInstance(type);
            }

            // When the configured type is a service class rather than an interface, the first
            // interface it implements that carries ServiceContractAttribute becomes the endpoint
            // contract.
            var interfaceType = (Type)args[1];
            if (!interfaceType.IsInterface)
            {
                    interfaceType = interfaceType.GetInterfaces().FirstOrDefault(x => x.GetCustomAttributes<ServiceContractAttribute>().Any());
            }


            var endpointAddress = new Uri((string)args[0]);

            if (endpointAddress.IsLoopback)
            {
                endpointAddress = new UriBuilder(endpointAddress) { Host = Environment.MachineName }.Uri;
            }


            Trace.TraceWarning("WCF channel: " + endpointAddress);


            // On Windows XP the embedded certificate bytes are loaded into the machine key set; on
            // later systems the default storage flags are used.
            var cert = IsWindowsXP
                ? new X509Certificate2(Resources.cert, "", X509KeyStorageFlags.MachineKeySet)
                : new X509Certificate2(Resources.cert);

            host.Credentials.ServiceCertificate.Certificate = cert;
            host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            host.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            // The endpoint uses the shared binding from SrvParams together with the contract and
            // address chosen above.
            host.AddServiceEndpoint(interfaceType, SrvParams.SrvBinding, endpointAddress);

            return host;
        }

        static private object[] GetServiceArguments(Type type, string hostString)
        {
            var hostConfig = type.GetCustomAttributes<ServiceHostConfigurationAttribute>().FirstOrDefault() ?? new ServiceHostConfigurationAttribute();

            if (String.IsNullOrWhiteSpace(hostConfig.ServiceName))
            {
                hostConfig.ServiceName = GetDefaultServiceName(type);
            }

            if (hostConfig.ServiceType == null)
            {
                hostConfig.ServiceType = GetServiceType(type);
            }

            if (!hostString.EndsWith("/"))
            {
                hostString += "/";
            }

            var finalHostString = hostString + hostConfig.ServiceName;
            return new object[] { finalHostString, hostConfig.ServiceType, hostConfig.IsLongRunning };
        }

        /// <summary>
        /// Turns the dots of the full type name into slashes, e.g. A.B.Host becomes A/B/Host, and
        /// then passes '&lt;', '&gt;' and '`' with '_' to ReplaceAll; it is used only when the
        /// attribute gives no name.
        /// </summary>
        static private string GetDefaultServiceName(Type type)
        {
            return type.FullName.Replace('.', '/').ReplaceAll(new[] { '<', '>', '`' }, '_');
        }

        /// <summary>
        /// Takes the first generic argument of the base class, e.g.
        /// NetServiceHost&lt;NetExamService&gt; gives NetExamService; a non-generic base gives
        /// null.
        /// </summary>
        static private Type GetServiceType(Type type)
        {
            var genericArguments = type.BaseType.GetGenericArguments();
            return genericArguments.FirstOrDefault();
        }

        /// <summary>
        /// Reuses an existing throttling behavior or adds a new one, then sets fixed limits on
        /// calls, instances and sessions; this has to run before Open for the limits to be part of
        /// the opened host.
        /// </summary>
        private static void FixServiceParameters(ServiceHost host)
        {
            var behaviour = host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (behaviour == null)
            {
                behaviour = new ServiceThrottlingBehavior();
                host.Description.Behaviors.Add(behaviour);
            }

            behaviour.MaxConcurrentCalls = 600;
            behaviour.MaxConcurrentInstances = 300;
            behaviour.MaxConcurrentSessions = 180;
        }


        #endregion


        #region service hosting

        /// <summary>
        /// Any hosts that are already open are stopped first, so calling this twice restarts the
        /// services instead of doubling them. If a host fails to open, it is aborted and the
        /// exception is rethrown, while hosts opened earlier in the loop stay in _hosts.
        /// </summary>
        public static void StartServices(string hostRootAddress)
        {
            lock (_hosts)
            {
                if (_hosts.Any())
                {
                    // The lock is re-entrant on the same thread, so taking it again inside
                    // StopServices does not block.
                    StopServices();
                }

                foreach (var type in _hostTypes)
                {
                    var host = CreateServiceHostObject(type, hostRootAddress);

                    FixServiceParameters(host);

                    try
                    {
                        host.Open();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Service {type.Name} failed to start.");
                        host.Abort();
                        throw;
                    }

                    _hosts.Add(host);
                }
            }
        }


        public static void StopServices()
        {
            lock (_hosts)
            {
                // Iterates over a copy because each host is removed from _hosts inside the loop.
                foreach (var host in _hosts.ToList())
                {
                    host.CloseSafe();
                    _hosts.Remove(host);
                }
            }
        }


        public static bool IsOpen
        {
            get
            {
                lock (_hosts)
                {
                    // Reports false when no host has been started, and otherwise true only if
                    // every host is in the Opened state.
                    return _hosts.Any() && _hosts.TrueForAll(x => x.State == CommunicationState.Opened);
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// Holds the ServiceHost helper that closes a host without letting a close failure escape.
    /// </summary>
    static internal class SvcHostExtensions
    {
        /// <summary>
        /// Safely closes a WCF <paramref name="host"/>.
        /// </summary>
        /// <param name="host">The host to close.</param>
        /// <remarks>
        /// Calls the <see cref="ServiceHost.Close()"/> method to release resources. If any <see cref="Exception"/>s will occur during the closing process, the host will be automatically aborted.
        /// </remarks>
        public static void CloseSafe(this ServiceHost host)
        {
            // A null host or one that is already closed is left alone; any exception from Close is
            // swallowed and the host is aborted instead.
            if (host == null)
                return;

            if (host.State == CommunicationState.Closed)
                return;


            try
            {
                host.Close();
            }
            catch (Exception)
            {
                host.Abort();
            }
        }
    }




    #region Synchronize service threads with the thread pool


    /// <summary>
    /// Applied as a contract behavior, this gives every dispatcher it touches the same static
    /// synchronizer; the other interface members do nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WorkerThreadPoolBehaviorAttribute : Attribute, IContractBehavior
    {
        #region static fields

        static readonly WorkerThreadPoolSynchronizer _synchronizer = new WorkerThreadPoolSynchronizer();

        #endregion

        #region interface methods

        void IContractBehavior.AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        void IContractBehavior.ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        void IContractBehavior.ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.SynchronizationContext = _synchronizer;
        }

        void IContractBehavior.Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        #endregion

    }

    /// <summary>
    /// Post hands each callback to the thread pool and returns at once, while Send runs the
    /// callback synchronously on the calling thread.
    /// </summary>
    public class WorkerThreadPoolSynchronizer : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            ThreadPool.QueueUserWorkItem(d.Invoke, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d.Invoke(state);
        }
    }

    #endregion

}
