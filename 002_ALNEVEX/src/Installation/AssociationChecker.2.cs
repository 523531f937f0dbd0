using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

public static class AssociationChecker
{
    public static string? TryGetInstallDirectory()
        => ShellRegistration.ResolveInstallDirectory();

    /// <summary>
    /// When no install directory resolves, the list is empty instead of an error.
    /// </summary>
    public static IReadOnlyList<FileAssociationStatus> CheckAssociations()
    {
        var installDir = TryGetInstallDirectory();
        if (installDir == null)
            return [];
        return FileAssociations.GetStatus(installDir);
    }

    public static bool TryRegister(out string? errorMessage)
    {
        errorMessage = null;
        var installDir = TryGetInstallDirectory();
        // A null directory also fails this check, so Register is never called with null.
        if (!Directory.Exists(installDir))
        {
            errorMessage = "インストール先を特定できません。";
            return false;
        }

        try
        {
            FileAssociations.Register(installDir);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            errorMessage = "管理者権限が必要です。";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    public static bool TryUnregister(out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            FileAssociations.Unregister();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            errorMessage = "管理者権限が必要です。";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}
