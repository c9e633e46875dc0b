/*
 * Starts the agent manager as a generic host. It loads appsettings.json and nlog.config, applies
 * size, archive and startup settings from LoggingOptions to every NLog file target, and creates
 * the log, data, NATS and config directories under OptionsHelper.ProgramDataPath. It then
 * registers options, hosted services, clients, handlers and health checks. Before running, it
 * forces a subset of the options to be built and validated, stops leftover NATS relay processes,
 * and runs the host until shutdown. The NATS exe path reaches TerminateNatsRelayServer only
 * through a local that a configure lambda sets, so validation must run before termination.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using Welvitec.MdnsResponder.Lib;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Factories;
using Welvitec.AgentManager.Service.Handlers;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Services;
using Welvitec.AgentManager.Service.Services;
using NLog;
using NLog.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.IO;
using System.Linq;

namespace Welvitec.AgentManager.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Load configuration to get NLog settings
            IConfigurationRoot config = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            // Load NLog configuration — always use nlog.config
            LogManager.Setup().LoadConfigurationFromFile("nlog.config", optional: true);

            // If nlog.config is absent, LogManager.Configuration can be null, and both NLog
            // helpers below then return without doing anything. A missing LoggingOptions section
            // falls back to a default LoggingOptions instance.
            var loggingSection = config.GetSection("LoggingOptions");
            var loggingOptions = loggingSection.Get<LoggingOptions>() ?? new LoggingOptions();

            // Override NLog file target settings from LoggingOptions
            ConfigureNLogFromOptions(loggingOptions);

            // Runs after ConfigureNLogFromOptions so the directory is taken from the target as it
            // stands after the overrides.
            EnsureNLogDirectoryExists();

            var logger = LogManager.GetCurrentClassLogger();

            // Stays empty until the NATSRelayServerOptions configure lambda runs, which first
            // happens when the validation block reads relayServerOptions.Value.
            string natsServerExePath = string.Empty;

            try
            {
                var builder = Host.CreateApplicationBuilder(args);

                // Configure logging - use NLog with event log for Windows
                builder.Logging.ClearProviders();
                // Passes the LogManager configuration as already adjusted by
                // ConfigureNLogFromOptions, so host logging uses the overridden file targets.
                builder.Logging.AddNLog(LogManager.Configuration);
                builder.Logging.AddConsole();
                if (OperatingSystem.IsWindows())
                {
                    builder.Logging.AddEventLog();
                }

                logger.Info("========== Agent Manager Service Starting ==========");

                // A missing DataDirectory key combines with an empty string, so the result is
                // ProgramDataPath itself.
                var dataDirectory = Path.Combine(OptionsHelper.ProgramDataPath, config["DataDirectory"] ?? string.Empty);
                var natsOptionsSection = config.GetSection("NatsRelayServer");
                // A missing StdOutLogFile gives a null directory name, which becomes "", so
                // ProgramDataPath itself is used. For example, "logs/nats.out" yields
                // ProgramDataPath/logs.
                var natsLogDirectory = Path.Combine(OptionsHelper.ProgramDataPath, Path.GetDirectoryName(natsOptionsSection["StdOutLogFile"]) ?? "");
                var natsErrDirectory = Path.Combine(OptionsHelper.ProgramDataPath, Path.GetDirectoryName(natsOptionsSection["StdErrLogFile"]) ?? "");
                // Read from the host's configuration rather than the local config root, and a
                // blank value stops startup before any services are registered.
                var relayConfigDirectory = builder.Configuration["ConfigDirectory"];
                if (string.IsNullOrWhiteSpace(relayConfigDirectory))
                    throw new InvalidOperationException("ConfigDirectory is not set in configuration.");
                string configFilePath = Path.Combine(OptionsHelper.ProgramDataPath, relayConfigDirectory);
                // Blank entries are dropped and the result is cast to non-null strings. For
                // configFilePath only its parent directory is created, not the path itself.
                var directoriesToEnsure = new[] { dataDirectory, natsErrDirectory, natsLogDirectory, Path.GetDirectoryName(configFilePath) }
                    .Where(d => !string.IsNullOrWhiteSpace(d)).Cast<string>().ToArray();
                OptionsHelper.EnsureDirectoriesExist(directoriesToEnsure);

                builder.Services.Configure<RelayServerConfigOptions>(options =>
                {
                    builder.Configuration.GetSection("RelayServerConfig").Bind(options);
                    // DataDirectory is taken from the top-level key, not from the
                    // RelayServerConfig section, so it overwrites any value bound there.
                    options.ConfigDirectory   = OptionsHelper.ResolveDirectory(options.ConfigDirectory);
                    options.DataDirectory     = OptionsHelper.ResolveDirectory(builder.Configuration["DataDirectory"]);
                    options.RelayServerLogFile = OptionsHelper.ResolveDirectory(options.RelayServerLogFile);
                });

                // Builds a provider from the registrations made so far, only to run the configure
                // lambda above now. That way SetupRelayServerConfiguration receives the resolved
                // paths before the host exists.
                ConfigurationHelper.SetupRelayServerConfiguration(builder.Services.BuildServiceProvider().GetRequiredService<IOptions<RelayServerConfigOptions>>().Value);

                builder.Services.AddSingleton(sp =>
                    new DeviceInfoDataProvider(sp.GetRequiredService<ILogger<DeviceInfoDataProvider>>(), configFilePath));

                builder.Services.Configure<MdnsResponderOptions>(options =>
                {
                    builder.Configuration.GetSection("MdnsResponder").Bind(options);
                });

                builder.Services.Configure<NATSRelayServerOptions>(options =>
                {
                    builder.Configuration.GetSection("NatsRelayServer").Bind(options);
                    options.DataDirectory = OptionsHelper.ResolveDirectory(builder.Configuration["DataDirectory"]);
                    // The chained assignment stores the resolved ExePath both in the options and
                    // in the captured local that later chooses which processes to terminate.
                    natsServerExePath     = options.ExePath = OptionsHelper.ResolveDirectory(options.ExePath);
                    // Always replaces any bound Arguments value with a "-config" flag followed by
                    // the resolved ConfigDirectory.
                    options.Arguments     = "-config " + OptionsHelper.ResolveDirectory(builder.Configuration["ConfigDirectory"]);
                    options.StdOutLogFile = OptionsHelper.ResolveDirectory(options.StdOutLogFile);
                    options.StdErrLogFile = OptionsHelper.ResolveDirectory(options.StdErrLogFile);
                });
                builder.Services.AddSingleton<IValidateOptions<NATSRelayServerOptions>, NATSRelayServerOptionsValidator>();

                builder.Services.Configure<RegistrationOptions>(options =>
                {
                    builder.Configuration.GetSection("Registration").Bind(options);
                    options.DataDirectory = OptionsHelper.ResolveDirectory(builder.Configuration["DataDirectory"]);
                });
                builder.Services.AddSingleton<IValidateOptions<RegistrationOptions>, RegistrationOptionsValidator>();

                builder.Services.AddSingleton<RegistrationWatcher>();
                // Registered as a singleton first and exposed as a hosted service through a
                // factory, so anything injecting RegistrationWatcher gets the same instance the
                // host starts. NATSRelayServerManager and HostingManager follow the same pattern.
                builder.Services.AddHostedService(sp => sp.GetRequiredService<RegistrationWatcher>());

                builder.Services.AddSingleton<PeripheralJwtProvider>();

                builder.Services.AddSingleton<IMdnsResponder>(sp =>
                {
                    var mdnsOptions = sp.GetRequiredService<IOptions<MdnsResponderOptions>>().Value;
                    var mdnsResponderLogger = sp.GetRequiredService<ILogger<Welvitec.MdnsResponder.Lib.MdnsResponder>>();
                    return new Welvitec.MdnsResponder.Lib.MdnsResponder(mdnsOptions, mdnsResponderLogger);
                });
                builder.Services.AddHostedService<MdnsResponderHostedService>();

                builder.Services.AddSingleton<NATSRelayServerManager>();
                builder.Services.AddHostedService(sp => sp.GetRequiredService<NATSRelayServerManager>());

                builder.Services.AddSingleton<IAgentFactory, AgentFactory>();
                builder.Services.AddSingleton<HostingManager>();
                builder.Services.AddHostedService(sp => sp.GetRequiredService<HostingManager>());

                builder.Services.Configure<NatsOptions>(builder.Configuration.GetSection("NatsConfiguration"));
                builder.Services.AddSingleton<IValidateOptions<NatsOptions>, NatsOptionsValidator>();
                builder.Services.AddSingleton<NatsConnectionManager>();

                builder.Services.Configure<GrpcOptions>(builder.Configuration.GetSection("GrpcConfiguration"));
                // A named options instance kept apart from the default one. The validation block
                // below reads only the unnamed default through IOptions<GrpcOptions>.
                builder.Services.Configure<GrpcOptions>("UvcGrpcConfiguration", builder.Configuration.GetSection("UvcGrpcConfiguration"));
                builder.Services.AddSingleton<IValidateOptions<GrpcOptions>, GrpcOptionsValidator>();
                builder.Services.AddSingleton<IGrpcClient, Services.GrpcClient>();
                builder.Services.AddSingleton<IUvcGrpcClient, Services.UvcGrpcClient>();

                builder.Services.Configure<DeviceCompositionOptions>(builder.Configuration.GetSection("DeviceComposition"));

                builder.Services.AddSingleton<IDeviceCompositionProvider, Providers.DeviceCompositionProvider>();

                builder.Services.Configure<BwpDeviceDefinitionsOptions>(builder.Configuration.GetSection("BwpDeviceDefinitions"));
                builder.Services.AddSingleton<IDeviceDefinitionService, DeviceDefinitionService>();
                builder.Services.AddSingleton<ISettingsMatchingService, SettingsMatchingService>();
                builder.Services.AddSingleton<IComponentFactory, ComponentFactory>();
                builder.Services.AddSingleton<IEngineIdentifierService, EngineIdentifierService>();
                builder.Services.AddSingleton<ISettingConverterService, SettingConverterService>();

                builder.Services.AddSingleton<IDeviceBusyStateService, DeviceBusyStateService>();
                builder.Services.AddSingleton<ICommandGateService, CommandGateService>();
                builder.Services.AddSingleton<IContainerFactory, ContainerFactory>();
                builder.Services.AddSingleton<IHandlerFactory, HandlerFactory>();

                // The "ready" tag covers all three checks, while "live" covers only nats and grpc.
                // A probe filtered on "live" therefore ignores HostingManager's state.
                builder.Services.AddHealthChecks()
                    .AddCheck<NatsHealthCheck>("nats", tags: new[] { "ready", "live" })
                    .AddCheck<GrpcHealthCheck>("grpc", tags: new[] { "ready", "live" })
                    .AddCheck<HostingManagerHealthCheck>("hosting_manager", tags: new[] { "ready" });

                builder.Services.AddTransient<ComputeRebootHandler>();
                builder.Services.AddTransient<PeripheralRebootHandler>();
                builder.Services.Configure<RebootOptions>(builder.Configuration.GetSection("RebootOptions"));

                // BYOM options and service are registered only on Windows, so IBYOMService cannot
                // be resolved from this container on other platforms.
                if (OperatingSystem.IsWindows())
                {
                    builder.Services.Configure<BYOMOptions>(builder.Configuration.GetSection("BYOMOptions"));
                    builder.Services.AddSingleton<IBYOMService, BYOMService>();
                }

                // A typed HttpClient whose primary handler applies the connect timeout from
                // OptionsHelper. The client's overall request Timeout is left at its default.
                builder.Services.AddHttpClient<FirmwareDownloadService>(client =>
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("WelvitecAgentManager/1.0");
                })
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    return new SocketsHttpHandler
                    {
                        ConnectTimeout = TimeSpan.FromSeconds(OptionsHelper.FirmwareDownloadConnectTimeoutSeconds)
                    };
                });

                // Forwards the interface to the typed client registration, so consumers of
                // IFirmwareDownloadService get the configured HttpClient.
                builder.Services.AddTransient<IFirmwareDownloadService>(sp =>
                    sp.GetRequiredService<FirmwareDownloadService>());

                builder.Services.AddHttpClient<ComputeUploadEngLogsHandler>(client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                });
                // Forwards the interface to the typed client registration, so resolving
                // IUploadEngLogsHandler gets the HttpClient with the 10-minute timeout.
                builder.Services.AddTransient<IUploadEngLogsHandler>(sp =>
                    sp.GetRequiredService<ComputeUploadEngLogsHandler>());
                builder.Services.Configure<EngLogsOptions>(options =>
                {
                    builder.Configuration.GetSection("EngLogsOptions").Bind(options);
                    // A relative ScriptPath is anchored under ProgramDataPath. An absolute or
                    // blank path is left as bound, so "scripts/collect.ps1" becomes
                    // ProgramDataPath/scripts/collect.ps1.
                    if (!string.IsNullOrWhiteSpace(options.ScriptPath) && !Path.IsPathRooted(options.ScriptPath))
                        options.ScriptPath = Path.Combine(OptionsHelper.ProgramDataPath, options.ScriptPath);
                });

                // Firmware update options and handler
                builder.Services.Configure<PeripheralFirmwareOptions>(builder.Configuration.GetSection("PeripheralFirmwareUpdate"));
                builder.Services.AddTransient<FirmwareUpdateHandler>();
                builder.Services.AddTransient<ComputeFirmwareUpdateHandler>();
                builder.Services.Configure<ComputeFirmwareOptions>(builder.Configuration.GetSection("ComputeFirmwareUpdate"));

                // Launch course handler
                builder.Services.AddTransient<ILaunchHandler, LaunchHandler>();

                // Sets the name used when the process runs as a Windows service.
                builder.Services.AddWindowsService(options =>
                {
                    options.ServiceName = "Welvitec Agent Manager Service";
                });

                var host = builder.Build();
                IServiceProvider services = host.Services;
                
                // Validate required configuration before running
                try
                {
                    // Reading each .Value makes the options system run the configure lambdas and
                    // the registered IValidateOptions validators now, so bad configuration fails
                    // before any hosted service starts. Reading relayServerOptions.Value is also
                    // what fills natsServerExePath.
                    var natsOptions = services.GetRequiredService<IOptions<NatsOptions>>();
                    var grpcOptions = services.GetRequiredService<IOptions<GrpcOptions>>();
                    var registrationOptions = services.GetRequiredService<IOptions<RegistrationOptions>>();
                    var relayServerOptions = services.GetRequiredService<IOptions<NATSRelayServerOptions>>();
                    _ = natsOptions.Value;
                    _ = grpcOptions.Value;
                    _ = registrationOptions.Value;
                    _ = relayServerOptions.Value;
                    logger.Info("Configuration validation passed.");
                }
                catch (OptionsValidationException ex)
                {
                    logger.Error("Configuration validation failed: {Errors}", string.Join("; ", ex.Failures));
                    // Wrapped and rethrown, so the outer catch logs it again and the finally block
                    // still shuts NLog down.
                    throw new InvalidOperationException("Configuration validation failed. See logs for details.", ex);
                }

                // Terminate any stale NATS relay server instances before starting the service
                TerminateNatsRelayServer(logger, natsServerExePath);

                // Blocks until the host stops. The shutdown banner and LogManager.Shutdown in the
                // finally block run on both normal and failed exits.
                host.Run();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Agent manager service encountered exception and is terminating...");
                // The bare throw keeps the original stack trace and lets the exception end the
                // process after logging.
                throw;
            }
            finally
            {
                logger.Info("========== Agent Manager Service Shut Down! ==========");
                LogManager.Shutdown();
            }
        }

        /// <summary>
        /// Stops every running process whose name matches the relay executable, so the relay
        /// manager can start a fresh instance. No error escapes, whether it comes from one process
        /// or from the lookup itself, so startup continues.
        /// </summary>
        private static void TerminateNatsRelayServer(Logger logger, string natsServerExePath)
        {
            try
            {
                // Derive process name from the exe path so it works on all platforms:
                // workplace_nats_relay-windows.exe -> workplace_nats_relay-windows
                // workplace_nats_relay             -> workplace_nats_relay (Linux)
                var processName = !string.IsNullOrWhiteSpace(natsServerExePath)
                    ? Path.GetFileNameWithoutExtension(natsServerExePath)
                    : "workplace_nats_relay-windows";

                logger.Info("Looking for NATS relay server process with name: {processName}", processName);
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            logger.Info("Terminating NATS relay server process PID={pid}", process.Id);
                            // Passing true kills the whole process tree, then waits up to 2000 ms.
                            // The wait result is not checked, so a process still exiting after
                            // that is not reported.
                            process.Kill(true);
                            process.WaitForExit(2000);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one process is only warned about, and the loop moves on to
                        // the next match.
                        logger.Warn(ex, "Error terminating NATS relay server PID={pid}", process.Id);
                    }
                    finally
                    {
                        // Each Process object from GetProcessesByName is disposed, whether or not
                        // it was killed.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during NATS relay server termination");
            }
        }

        /// <summary>
        /// Extracts the directory path from the NLog file target and ensures it exists.
        /// </summary>
        private static void EnsureNLogDirectoryExists()
        {
            // Only the first file target is considered. Directories for any further file targets
            // are not created here.
            var fileTarget = LogManager.Configuration?.AllTargets.OfType<NLog.Targets.FileTarget>().FirstOrDefault();
            if (fileTarget == null)
            {
                return;
            }

            // Get the directory from the file target's FileName
            var fileName = fileTarget.FileName?.Render(LogEventInfo.CreateNullEvent());
            var directory = Path.GetDirectoryName(fileName);

            // A null or rootless file name gives no directory, and nothing is created.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                OptionsHelper.EnsureDirectoriesExist(new[] { directory });
            }
        }

        /// <summary>
        /// Overwrites archive and startup settings on all NLog file targets from LoggingOptions.
        /// Out-of-range values are clamped rather than rejected.
        /// </summary>
        private static void ConfigureNLogFromOptions(LoggingOptions options)
        {
            var config = LogManager.Configuration;
            if (config == null)
            {
                return;
            }

            // For example, MaxFileSizeKB 0 clamps to 100, which is 102400 bytes, and 200000 clamps
            // to 102400, which is 104857600 bytes. MaxArchiveFiles 0 becomes 1.
            var maxFileSizeKB = Math.Clamp(options.MaxFileSizeKB, 100, 102400);
            var maxArchiveFiles = Math.Clamp(options.MaxArchiveFiles, 1, 100);

            foreach (var fileTarget in config.AllTargets.OfType<NLog.Targets.FileTarget>())
            {
                // ArchiveAboveSize expects bytes, so convert KB → bytes
                fileTarget.ArchiveAboveSize = maxFileSizeKB * 1024L;
                fileTarget.MaxArchiveFiles = maxArchiveFiles;
                fileTarget.DeleteOldFileOnStartup = options.DeleteOnStartup;
                fileTarget.ArchiveOldFileOnStartup = options.ArchiveOnStartup;

                // Parsing ignores case, so "day" and "Day" both work. A null or unrecognised
                // ArchiveEvery leaves the target's own period unchanged.
                if (Enum.TryParse<NLog.Targets.FileArchivePeriod>(options.ArchiveEvery, true, out var period))
                {
                    fileTarget.ArchiveEvery = period;
                }
            }

            // Re-apply the updated configuration to LogManager
            LogManager.ReconfigExistingLoggers();
        }
    }
}
