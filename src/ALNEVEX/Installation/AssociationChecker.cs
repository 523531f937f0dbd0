/*
 * Finds the install directory through ShellRegistration, then checks, registers or removes file
 * associations through FileAssociations. Exceptions from registering or removing become false plus
 * a message.
 */
namespace ALNEVEX.Installation;

public static class AssociationChecker
{
    public static string? TryGetInstallDirectory()
    {
        return ShellRegistration.ResolveInstallDirectory();
    }

    public static IReadOnlyList<FileAssociationStatus> CheckAssociations()
    {
        var installDir = TryGetInstallDirectory();
        // No install directory gives an empty status list rather than an error.
        if (installDir == null)
            return Array.Empty<FileAssociationStatus>();
        return FileAssociations.GetStatus(installDir);
    }

    public static bool TryRegister(out string? errorMessage)
    {
        errorMessage = null;
        var installDir = TryGetInstallDirectory();
        // Directory.Exists returns false for null, so an unresolved install directory also fails
        // here.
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
