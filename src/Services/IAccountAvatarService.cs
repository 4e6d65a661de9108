namespace evvoVel.Services;

/// <summary>
/// Manages built-in and custom account avatars, keyed by account id.
/// </summary>
public interface IAccountAvatarService
{
    /// <summary>
    /// Built-in avatar keys in a fixed UI order.
    /// The service owns their metadata and source mapping; the UI renders them as a plain list.
    /// </summary>
    IReadOnlyList<string> DefaultAvatarKeys { get; }

    /// <summary>Reads the cached avatar state for an account.</summary>
    AccountAvatarState GetState(string accountId);

    /// <summary>
    /// Returns the WPF resource URI for a built-in avatar.
    /// Raster images and vector icons use the same absolute pack URI form.
    /// </summary>
    string GetDefaultAvatarSource(string avatarKey);

    /// <summary>
    /// Prepares a locally selected image for UI preview only.
    /// No cache file is created and no server request is sent.
    /// </summary>
    string PrepareCustomAvatarPreview(string filePath);

    /// <summary>
    /// Stores the custom avatar.
    /// The temporary stream is internal to the service and is never passed to the UI.
    /// </summary>
    AccountAvatarState SaveCustomAvatar(string accountId, string sourcePath);

    /// <summary>Assigns one of the built-in avatars.</summary>
    AccountAvatarState UseDefaultAvatar(string accountId, string avatarKey);

    /// <summary>
    /// Restores the assigned built-in avatar.
    /// Custom avatar files stay on disk because they are not the current display source.
    /// </summary>
    AccountAvatarState RestoreAssignedDefault(string accountId);
}
