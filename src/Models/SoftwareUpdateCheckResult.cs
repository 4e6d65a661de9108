/*
 * Pairs an update manifest with the compared versions and a mandatory flag.
 */
namespace evvoVel.Models;

public sealed record SoftwareUpdateCheckResult(
    SoftwareUpdateManifest Manifest,
    Version CurrentVersion,
    Version LatestVersion,
    Version MinimumSupportedVersion,
    bool IsMandatory);
