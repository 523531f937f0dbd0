using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

/// <summary>
/// 解凍版向けに Shell DLL の登録状態を診断する。真の healthy 判定には In-proc が必須。
/// </summary>
public sealed record ShellRegistrationStatus(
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
    /// Every flag must hold. A DLL registered from another path, or a menu handler on only files or
    /// only directories, counts as unhealthy.
    /// </summary>
    public bool IsHealthy =>
        ShellDllPresent && CliPresent && InprocRegistered && InprocPathMatchesInstall &&
        ContextHandlerOnFiles && ContextHandlerOnDirectories;

    public string Summary
    {
        get
        {
            if (IsHealthy)
            {
                return "登録済み — エクスプローラー右クリックが利用できます。";
            }

            // Checks run in this order, and the first failing one picks the message.
            if (!ShellDllPresent)
            {
                return "MSR-BOX.Shell.dll が見つかりません。修復インストールを試してください。";
            }

            if (!InprocRegistered)
            {
                return "Shell 拡張が未登録です。「Shell を登録」を実行してください。";
            }

            if (!InprocPathMatchesInstall)
            {
                return "登録 DLL のパスが一致しません:\n" + RegisteredDllPath;
            }

            if (!ContextHandlerOnFiles || !ContextHandlerOnDirectories)
            {
                return "コンテキストメニューの登録が不完全です。再登録してください。";
            }

            // Reached only when CliPresent is false, since every other flag is tested above.
            return "状態を確認できませんでした。";
        }
    }
}
