/*
 * Per-extension association check result produced by FileAssociations.GetStatus.
 */
namespace ALNEVEX;

public sealed record FileAssociationStatus(
    string Extension,
    string ProgId,
    bool ProgIdRegistered,
    bool ExtensionMapped
);
