/*
 * Sorts archive exceptions into password-required or wrong-password, either by exception type or
 * by keywords in the message. It also turns matching library errors into the two typed exceptions
 * defined here. Wrong-password keywords take priority, because a message like "wrong password"
 * also contains "password" and would otherwise count as merely needing one.
 */
using System;

namespace ALNEVEX;

/// <summary>アーカイブ展開時のパスワード検出・リトライ上限。</summary>
public static class ArchivePassword
{
    /// <summary>パスワード入力の最大試行回数。</summary>
    public const int MaxRetryAttempts = 3;

    /// <summary>
    /// A message about a password or encryption counts as required only when it does not also read
    /// as a wrong password, so on message alone the two checks never both match.
    /// </summary>
    public static bool IsPasswordRequired(Exception ex)
        => ex is ArchivePasswordRequiredException
            || (IsPasswordRelatedMessage(ex.Message) && !IsWrongPasswordMessage(ex.Message));

    public static bool IsWrongPassword(Exception ex)
        => ex is ArchiveWrongPasswordException
            || IsWrongPasswordMessage(ex.Message);

    public static ArchivePasswordRequiredException Required(string? archivePath = null)
        => new(archivePath);

    public static ArchiveWrongPasswordException Wrong(string? archivePath = null)
        => new(archivePath);

    /// <summary>
    /// Exceptions that are already typed pass through unchanged, and unrelated errors are returned
    /// as they are, so the caller always has something to throw; a converted error keeps the
    /// original as InnerException.
    /// </summary>
    public static Exception WrapIfPasswordFailure(Exception ex, string? archivePath = null)
    {
        if (ex is ArchivePasswordRequiredException or ArchiveWrongPasswordException)
            return ex;

        if (IsWrongPasswordMessage(ex.Message))
            return new ArchiveWrongPasswordException(archivePath, ex);

        if (IsPasswordRelatedMessage(ex.Message))
            return new ArchivePasswordRequiredException(archivePath, ex);

        return ex;
    }

    private static bool IsPasswordRelatedMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        // Each keyword may appear anywhere in the message, and case is ignored.
        return message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("encrypted", StringComparison.OrdinalIgnoreCase)
            || message.Contains("暗号", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWrongPasswordMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return message.Contains("wrong password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("bad password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("incorrect password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("can not open encrypted archive", StringComparison.OrdinalIgnoreCase)
            || message.Contains("cannot open encrypted archive", StringComparison.OrdinalIgnoreCase)
            || message.Contains("パスワードが正しくありません", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>暗号化アーカイブでパスワードが必要な場合。</summary>
public class ArchivePasswordRequiredException : Exception
{
    public string? ArchivePath { get; }

    /// <summary>
    /// The user-facing message is fixed; the archive path is carried separately in ArchivePath and
    /// may be null.
    /// </summary>
    public ArchivePasswordRequiredException(string? archivePath = null, Exception? inner = null)
        : base("このアーカイブはパスワード保護されています。", inner)
    {
        ArchivePath = archivePath;
    }
}

/// <summary>指定したパスワードが一致しない場合（再入力可能）。</summary>
public class ArchiveWrongPasswordException : Exception
{
    public string? ArchivePath { get; }

    public ArchiveWrongPasswordException(string? archivePath = null, Exception? inner = null)
        : base("パスワードが正しくありません。", inner)
    {
        ArchivePath = archivePath;
    }
}
