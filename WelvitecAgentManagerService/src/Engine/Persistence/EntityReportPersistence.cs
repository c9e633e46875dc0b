/*
 * Backs the native engine's save and load callbacks with files in one directory, one file per
 * FileId. GetSaveCallback and GetLoadCallback hand out cached delegates. The save delegate copies
 * an unmanaged buffer into a file and, for the entity report, may also write a readable JSON copy.
 * The load delegate reads a file back into newly allocated unmanaged memory and returns its
 * pointer and size. Each callback catches and logs its exceptions, and a failed or missing load is
 * reported as a zero pointer and zero size.
 */
using System.Runtime.InteropServices;
using BwpDeviceEngine;
using Google.Protobuf;
using static Welvitec.AgentManager.Service.Engine.Interop.BwpDeviceEngineInterop;

namespace Welvitec.AgentManager.Service.Engine.Persistence;

/// <summary>
/// Handles persistence of the Engine's entity report and other data files.
/// Engine calls save/load callbacks to persist state between sessions.
/// Persists to filesystem at known location.
/// </summary>
public class EntityReportPersistence : IDisposable
{
    private readonly string _persistenceDirectory;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly bool _saveJsonFormat;
    private bool _disposed;
    /// <summary>
    /// Cached delegate instances, so repeated Get calls return the same object and it stays
    /// reachable for as long as this instance is.
    /// </summary>
    private SaveDataCallback? _saveCallback;
    private LoadDataCallback? _loadCallback;

    /// <summary>
    /// Creates the persistence layer and ensures its directory exists.
    /// </summary>
    /// <param name="persistenceDirectory">Directory to store persisted files.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="saveJsonFormat">Whether to also write the entity report as JSON.</param>
    public EntityReportPersistence(
        string persistenceDirectory,
        Microsoft.Extensions.Logging.ILogger logger,
        bool saveJsonFormat = true)
    {
        _persistenceDirectory = persistenceDirectory ?? throw new ArgumentNullException(nameof(persistenceDirectory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _saveJsonFormat = saveJsonFormat;

        // Created up front so the save callback can write files without checking for the
        // directory; an existing directory is left as is.
        Directory.CreateDirectory(_persistenceDirectory);
        _logger.LogDebug("EntityReportPersistence initialized at {Path}", _persistenceDirectory);
    }

    /// <summary>
    /// Gets the save callback delegate.
    /// </summary>
    public SaveDataCallback GetSaveCallback()
    {
        _saveCallback ??= SaveDataCallback;
        return _saveCallback;
    }

    /// <summary>
    /// Gets the load callback delegate.
    /// </summary>
    public LoadDataCallback GetLoadCallback()
    {
        _loadCallback ??= LoadDataCallback;
        return _loadCallback;
    }

    private void SaveDataCallback(IntPtr context, FileId fileId, IntPtr data, UIntPtr size)
    {
        try
        {
            var filename = GetFilename(fileId);
            var filePath = Path.Combine(_persistenceDirectory, filename);
            var sizeBytes = (int)size.ToUInt32();

            var dataBytes = new byte[sizeBytes];
            // The unmanaged buffer is copied into a managed array before writing, so the file
            // holds the bytes as they were at callback time.
            Marshal.Copy(data, dataBytes, 0, sizeBytes);
            File.WriteAllBytes(filePath, dataBytes);
            _logger.LogDebug("Persisted {FileId} to {Path} ({Bytes} bytes)", fileId, filePath, sizeBytes);

            // The JSON copy sits next to the binary file with only the extension changed, so
            // entity_report.pb becomes entity_report.json.
            if (_saveJsonFormat && fileId == FileId.PersistedEntityReport)
            {
                var jsonPath = Path.ChangeExtension(filePath, ".json");
                SaveBufferAsJson(dataBytes, jsonPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist {FileId}", fileId);
        }
    }

    private void SaveBufferAsJson(byte[] protobufBuffer, string jsonPath)
    {
        try
        {
            // A JSON failure is logged as a warning and leaves the binary file that was already
            // written in place.
            var persisted = PersistedEntityReport.Parser.ParseFrom(protobufBuffer);
            var formatter = new JsonFormatter(JsonFormatter.Settings.Default
                .WithIndentation("  ")
                .WithPreserveProtoFieldNames(true));
            var json = formatter.Format(persisted);
            File.WriteAllText(jsonPath, json);
            _logger.LogDebug("Persisted JSON format to {Path}", jsonPath);
        }
        catch (InvalidProtocolBufferException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Protobuf buffer as PersistedEntityReport ({Bytes} bytes). The engine may use a different schema.", protobufBuffer.Length);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save JSON format to {Path}", jsonPath);
        }
    }

    private IntPtr LoadDataCallback(IntPtr context, FileId fileId, out UIntPtr sizeOut)
    {
        try
        {
            var filename = GetFilename(fileId);
            var filePath = Path.Combine(_persistenceDirectory, filename);

            if (!File.Exists(filePath))
            {
                _logger.LogDebug("No persisted file found at {Path}", filePath);
                sizeOut = UIntPtr.Zero;
                return IntPtr.Zero;
            }

            var data = File.ReadAllBytes(filePath);
            // Allocated with AllocHGlobal and returned to the caller; this class keeps no
            // reference to the block.
            var dataPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, dataPtr, data.Length);
            sizeOut = (UIntPtr)data.Length;

            _logger.LogDebug("Loaded {FileId} from {Path} ({Bytes} bytes)", fileId, filePath, data.Length);
            return dataPtr;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load {FileId}", fileId);
            sizeOut = UIntPtr.Zero;
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Only the entity report has a fixed name; any other id uses its numeric value, so id 3 maps
    /// to file_3.dat.
    /// </summary>
    private static string GetFilename(FileId fileId) => fileId switch
    {
        FileId.PersistedEntityReport => "entity_report.pb",
        _ => $"file_{(int)fileId}.dat"
    };

    /// <summary>
    /// Disposes the persistence layer.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls return early; disposal only sets the flag and logs.
        if (_disposed)
            return;

        _disposed = true;
        _logger.LogDebug("EntityReportPersistence disposed");
    }
}
