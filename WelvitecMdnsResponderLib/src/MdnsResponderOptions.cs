using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net;

namespace Welvitec.MdnsResponder.Lib
{
    /// <summary>
    /// Every value here is read at start or while handling queries; a change made while the
    /// responder is running only affects code that reads the option again, such as
    /// ServiceTypeSearch in the query handler.
    /// </summary>
    public class MdnsResponderOptions  
    {
        /// <summary>
        /// e.g. "_welvitec-wpdiscovery._tcp"
        /// </summary>
        public string ServiceType { get; set; } = "_welvitec-wpdiscovery._tcp";

        /// <summary>
        /// UDP/TCP port the service is advertised on.
        /// </summary>
        public int Port { get; set; } = 4222;

        /// <summary>
        /// Instance name placed before the service type (e.g. "MyHost._welvitec-wpdiscovery._tcp.local").
        /// </summary>
        public string InstanceName { get; set; } = Dns.GetHostName();

        /// <summary>
        /// If a query contains this token, we treat it as intended for our service and re-announce.
        /// Typically the short service type without the "_tcp" suffix. e.g. "_welvitec-wpdiscovery"
        /// </summary>
        public string ServiceTypeSearch { get; set; } = "_welvitec-wpdiscovery";

        /// <summary>
        /// Host name; defaults to the machine's host name.
        /// </summary>
        public string HostName { get; set; } = Dns.GetHostName();

        /// <summary>
        /// TXT metadata (key/values). Don't prefix with '_'.
        /// Use keys like "status", "serial", "id", "product", "category", "ipid", "type", "name", "model"
        /// </summary>
        public Dictionary<string, string> TxtRecords { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Gates only the Information-level start, stop and query messages; Debug messages are
        /// logged regardless.
        /// </summary>
        public bool Verbose { get; set; }
    }
}
