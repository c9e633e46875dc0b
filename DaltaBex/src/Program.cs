using Serilog;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace DaltaBex;

public class Program
{
    /// <summary>
    /// Logger is built before the host so that startup and host-build failures are also written to
    /// the daily log file.
    /// </summary>
    public static void Main(string[] args)
    {
        // Configure Serilog with 1GB file size limit
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Welvitec", "DaltaBex", "Logs", "service-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1_073_741_824,  // 1 GB limit per file
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Any exception escaping the host, including configuration errors during Build, is logged
        // as fatal instead of crashing the service silently.
        try
        {
            Log.Information("Starting Welvitec UC Service Manager");
            CreateHostBuilder(args).Build().Run();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated unexpectedly");
        }
        finally
        {
            // Flushes buffered log events before the process exits; without it the final messages,
            // including the fatal one, can be lost.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Hosts as a Windows Service under the name "DaltaBex"; outside the service control manager
    /// UseWindowsService leaves console hosting in place.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                options.ServiceName = "DaltaBex";
            })
            .UseSerilog()
            .ConfigureAppConfiguration((context, config) =>
            {
                // Configure explicit base path for appsettings.json
                // Use AppContext.BaseDirectory to get the actual executable location
                // (Environment.CurrentDirectory defaults to C:\Windows\System32 for Windows Services)
                var exeDirectory = AppContext.BaseDirectory;
                // appsettings.json is required, so startup fails if it is missing next to the
                // executable; environment variables are added last and override file values.
                config.SetBasePath(exeDirectory)
                      .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                      .AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json",
                          optional: true, reloadOnChange: true)
                      .AddEnvironmentVariables();
            })
            .ConfigureServices((hostContext, services) =>
            {
                // Configure security settings
                services.Configure<SecurityConfig>(hostContext.Configuration.GetSection("Security"));
                
                // Register security services
                var securityConfig = new SecurityConfig();
                // A separately bound instance is registered directly so consumers can take
                // SecurityConfig without IOptions; it is a one-time snapshot and does not follow
                // reloadOnChange.
                hostContext.Configuration.GetSection("Security").Bind(securityConfig);
                services.AddSingleton(securityConfig);
                services.AddSingleton<CodeSignatureVerifier>();
                // Singleton, so the update folder is created once when the first consumer resolves
                // it.
                services.AddSingleton<UpdateManager>(); // Service Manager-only updates
                
                // Register background service
                services.AddHostedService<ProcessMonitorService>();
            });
}

// Security configuration classes
public class SecurityConfig
{
    /// <summary>
    /// Defaults apply when the "Security" section omits a key.
    /// </summary>
    public bool EnforceCodeSigning { get; set; } = true;
    public string RequiredPublisher { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by a name chosen in configuration; empty when the section lists none.
    /// </summary>
    public Dictionary<string, ProcessConfig> AllowedProcesses { get; set; } = new();
    public bool ValidateCertificateExpiry { get; set; } = true;
}

public class ProcessConfig
{
    public string RelativePath { get; set; } = string.Empty;
    public bool RequireSignature { get; set; } = true;
    public string MinimumVersion { get; set; } = "1.0.0";
    public string Description { get; set; } = string.Empty;
}
