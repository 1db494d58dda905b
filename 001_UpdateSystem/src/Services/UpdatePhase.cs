using System.Net.Http;
using System.Text.Json;
using UpdateSystem.Models;

namespace UpdateSystem.Services;

/// <summary>
/// Phases of an update.
/// </summary>
public enum UpdatePhase
{
    /// <summary>Preparing the update.</summary>
    Preparing,
    /// <summary>Downloading update payloads.</summary>
    Downloading,
    /// <summary>Applying downloaded payloads.</summary>
    Applying,
    /// <summary>Verifying the installation.</summary>
    Verifying,
    /// <summary>Cleaning up after the update.</summary>
    Cleanup,
    /// <summary>The update has been paused.</summary>
    Paused,
    /// <summary>The update completed successfully.</summary>
    Completed,
    /// <summary>The update was cancelled.</summary>
    Cancelled,
    /// <summary>The update failed.</summary>
    Failed
}
