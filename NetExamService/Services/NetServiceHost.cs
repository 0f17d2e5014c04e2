/*
 * Provides a ServiceHost base that hosts service class T0 with no base addresses, so endpoints
 * must be given absolute addresses, plus the attribute that ServiceManager reads for a host's
 * name, service type and IsLongRunning flag.
 */
using System;
using System.ServiceModel;

namespace NetExamService.Services
{
    abstract class NetServiceHost<T0> : ServiceHost 
        where T0 : class
    {
        /// <summary>
        /// An empty base-address array means each endpoint added later, as in ServiceManager, needs
        /// a full URI.
        /// </summary>
        protected NetServiceHost() : base(typeof(T0), Array.Empty<Uri>())
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    class ServiceHostConfigurationAttribute : Attribute
    {
        public string ServiceName { get; set; }
        public Type ServiceType { get; set; }
        public bool IsLongRunning { get; set; }
    }
}
