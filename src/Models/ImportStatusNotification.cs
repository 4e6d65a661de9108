/*
 * Immutable import status record; Message defaults to empty when omitted.
 */
namespace evvoVel.Models;

public sealed record ImportStatusNotification(
    ImportStatusKind Kind,
    string SceneName,
    string Message = "");
