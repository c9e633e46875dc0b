/*
 * Runs an mDNS advertiser for one service built from MdnsResponderOptions. StartAsync creates a
 * MulticastService, builds a ServiceProfile with the configured TXT entries, advertises and
 * announces it through ServiceDiscovery, then marks the responder running. Incoming queries reach
 * OnQueryReceived, which re-announces whenever any question label contains the configured search
 * token. StopAsync unhooks the handler and disposes the multicast and discovery objects, and
 * Dispose calls it synchronously. Start, stop and the IsRunning property share the _sync lock, so
 * a start and a stop cannot interleave.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net;
using Makaretu.Dns;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.MdnsResponder.Lib
{
    /// <summary>
    /// mDNS responder wiring (MulticastService + ServiceDiscovery + ServiceProfile).
    /// Reacts to queries and (re-)announces when the Service Type token appears in a query.
    /// </summary>
    public class MdnsResponder:
        IMdnsResponder, IDisposable
    {
        private readonly ILogger<MdnsResponder> _logger;
        private readonly MdnsResponderOptions _options;

        /// <summary>
        /// Created by StartAsync and set back to null by StopAsync; OnQueryReceived returns early
        /// while it is null.
        /// </summary>
        private MulticastService _mdns;
        private ServiceDiscovery _serviceDiscovery;
        /// <summary>
        /// Kept after StopAsync and replaced by a freshly built profile on the next StartAsync.
        /// </summary>
        private ServiceProfile _serviceProfile;
        private readonly object _sync = new object();
        private bool _isRunning;
        private bool _disposed;

        public bool IsRunning
        {
            get
            {
                lock (_sync)
                {
                    return _isRunning;
                }
            }
            private set
            {
                lock (_sync)
                {
                    _isRunning = value;
                }
            }
        }

        /// <summary>
        /// The logger may be null; every log call goes through ?., so a null logger makes the
        /// responder silent instead of throwing.
        /// </summary>
        public MdnsResponder(MdnsResponderOptions options, ILogger<MdnsResponder> logger=null)
        {
            _logger = logger;
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Start the mDNS stack and advertise:
        ///  - MulticastService with default NIC selection
        ///  - QueryReceived handler
        ///  - ServiceProfile + properties + ServiceDiscovery + Advertise + Start
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The whole start sequence runs under the lock, so a second call while running returns
            // before any new MulticastService is created.
            lock (_sync)
            {
                if (_isRunning)
                {
                    _logger?.LogWarning("mDNS responder already running.");
                    return Task.CompletedTask;
                }

                _logger?.LogInformation("Starting mDNS responder service...");

                // 1) MulticastService
                _mdns = new MulticastService(null); // keep default NIC selection
                _mdns.QueryReceived += OnQueryReceived;

                // 2) ServiceProfile + TXT
                _serviceProfile = CreateServiceProfile();
                // These fixed entries are added after the option TXT entries that
                // CreateServiceProfile already placed on the profile.
                _serviceProfile.AddProperty("version", "1.0");
                _serviceProfile.AddProperty("platform", "windows");

                // 3) ServiceDiscovery + Advertise
                _serviceDiscovery = new ServiceDiscovery(_mdns);
                _serviceDiscovery.Advertise(_serviceProfile);

                // 4) Start pump
                _mdns.Start();
                _logger?.LogDebug("MulticastService started for: {ServiceName}", _serviceProfile.FullyQualifiedName);

                // 5) Initial announce
                try
                {
                    _serviceDiscovery.Announce(_serviceProfile);
                    _logger?.LogDebug("Initial announce sent for service {Service}.", _serviceProfile.FullyQualifiedName);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to send initial announce for mDNS responder service.");
                }

                // The flag is set only after the announce attempt, so OnQueryReceived's flag check
                // ignores any query received between _mdns.Start() and this line. A failed initial
                // announce still leaves the responder marked running.
                _isRunning = true;

                if (_options.Verbose)
                {
                    _logger?.LogInformation("mDNS Responder service started. Service: {Instance}.{Type}, Port: {Port}, TxtCount={count}",
                        _options.InstanceName, _options.ServiceType, _options.Port, _options.TxtRecords?.Count ?? 0);
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Stop mDNS and remove handlers (simple tear-down).
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                if (!_isRunning)
                {
                    _logger?.LogWarning("mDNS responder service is not running.");
                    return Task.CompletedTask;
                }

                _logger?.LogInformation("Stopping mDNS responder service...");

                if (_mdns != null)
                {
                    // The handler is unhooked first so that no query can trigger a re-announce
                    // while the service is being torn down.
                    _mdns.QueryReceived -= OnQueryReceived;

                    // Each teardown call swallows its own exception, so later steps still run and
                    // _isRunning is always cleared once this block is reached.
                    try { _mdns.Stop(); } catch { /* ignore */ }
                    try { _mdns.Dispose(); } catch { /* ignore */ }
                    _mdns = null;
                }

                if (_serviceDiscovery != null)
                {
                    try { _serviceDiscovery.Dispose(); } catch { /* ignore */ }
                    _serviceDiscovery = null;
                }

                _isRunning = false;

                if (_options.Verbose)
                {
                    _logger?.LogInformation("mDNS Responder service stopped.");
                }

                return Task.CompletedTask;
            }
        }

        private ServiceProfile CreateServiceProfile()
        {
            // A null, empty or whitespace-only InstanceName falls back to the machine's host name.
            var instance = string.IsNullOrWhiteSpace(_options.InstanceName)
                ? Dns.GetHostName()
                : _options.InstanceName;

            // The int-to-ushort cast is unchecked, so a port above 65535 wraps: 70000 becomes
            // 70000 - 65536 = 4464.
            var profile = new ServiceProfile(
                instanceName: instance,
                serviceName: _options.ServiceType,
                port: (ushort)_options.Port);

            // add TXT properties
            if (_options.TxtRecords != null)
            {
                foreach (var kv in _options.TxtRecords)
                {
                    // Entries with a null or empty key are skipped, and a null value is stored as
                    // an empty string.
                    if (!string.IsNullOrEmpty(kv.Key))
                        profile.AddProperty(kv.Key, kv.Value ?? string.Empty);
                }
            }

            return profile;
        }

        /// <summary>
        /// When any query arrives, if it references our Service Type (token match),
        /// send an explicit Announce. This seeds the device's cache immediately on query.
        /// </summary>
        private void OnQueryReceived(object sender, MessageEventArgs e)
        {
            // The outer catch ensures that no exception leaves the event handler; any failure,
            // including an IndexOf call with a null search token, is logged instead.
            try
            {
                // This check drops queries that arrive before start has finished or after stop.
                // The flag is read here without taking _sync.
                if (!_isRunning || _mdns == null)
                    return;

                var msg = e.Message;
                if (msg == null || msg.Questions == null || msg.Questions.Count == 0)
                    return;

                // Any question mentioning our service type (e.g. "_welvitec-wpdiscovery._tcp.local.")
                bool matches = msg.Questions.Any(q => q.Name != null
                                                    && q.Name.Labels != null
                                                    && q.Name.Labels.Any(l => l != null && l.IndexOf(_options.ServiceTypeSearch, StringComparison.OrdinalIgnoreCase) >= 0));

                // Take a question for "_welvitec-wpdiscovery._tcp.local". Its labels are
                // "_welvitec-wpdiscovery", "_tcp" and "local", and the default token is found in
                // the first label at index 0, so the question matches. The test is a
                // case-insensitive substring search, so a label such as "x_WELVITEC-WPdiscovery"
                // matches as well.
                if (!matches)
                    return;

                _logger?.LogDebug("Received mDNS query matching token '{token}'. Re-announcing service.", _options.ServiceTypeSearch);

                if (_options.Verbose)
                    _logger?.LogInformation("Received mDNS query for service type token '{token}'", _options.ServiceTypeSearch);

                // Re-announce immediately so the requesting device learns our records right away.
                if (_serviceDiscovery != null && _serviceProfile != null)
                {
                    try
                    {
                        // A failed re-announce is logged here and the handler returns normally.
                        _serviceDiscovery.Announce(_serviceProfile);
                        _logger?.LogDebug("ServiceDiscovery.Announce called for {Service}.", _serviceProfile.FullyQualifiedName);
                    }
                    catch (Exception aex)
                    {
                        _logger?.LogError(aex, "Failed to re-announce mDNS service via ServiceDiscovery.");
                    }
                }
                else
                {
                    _logger?.LogWarning("Cannot re-announce: ServiceDiscovery or ServiceProfile is null.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception in OnQueryReceived");
            }
        }

        public void Dispose()
        {
            // A repeated Dispose returns at once, because _disposed is set after the first stop
            // attempt.
            if (_disposed) return;
            // best-effort sync stop
            try
            {
                // StopAsync finishes synchronously, so blocking on its task does not wait on any
                // asynchronous work. If the responder is not running, the call only logs a
                // warning.
                this.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch { }
            _disposed = true;
        }
    }
}
