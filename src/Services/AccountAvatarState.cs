/*
 * Immutable record carrying an account's avatar key, source and custom-avatar flag.
 */
namespace evvoVel.Services;

public sealed record AccountAvatarState(
    string DefaultAvatarKey,
    string AvatarSource,
    bool IsCustomAvatar);
