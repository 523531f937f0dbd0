/*
 * Records the outcome of each shell-extension registration check, with the expected and registered
 * in-proc DLL paths kept alongside for reporting.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

/// <summary>
/// 解凍版向けに Shell DLL の登録状態を診断する。真の healthy 判定には In-proc が必須。
/// </summary>
public sealed partial record ShellRegistrationStatus(
    bool ShellDllPresent,
    bool CliPresent,
    bool InprocRegistered,
    bool InprocPathMatchesInstall,
    bool ContextHandlerOnFiles,
    bool ContextHandlerOnDirectories,
    string ExpectedDllPath,
    string? RegisteredDllPath)
{
    /// <summary>
    /// True only when all six flags hold; the two path strings are never compared here, so a path
    /// mismatch counts only through InprocPathMatchesInstall.
    /// </summary>
    public bool IsHealthy =>
        ShellDllPresent && CliPresent && InprocRegistered && InprocPathMatchesInstall &&
        ContextHandlerOnFiles && ContextHandlerOnDirectories;
}
