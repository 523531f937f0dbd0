/*
 * Opens ZIP, RAR and 7z files through SharpCompress with the shared read options, and probes
 * whether an archive is encrypted. Open picks the archive class by file extension. It passes every
 * failure except an unsupported extension through ArchivePassword.WrapIfPasswordFailure, so
 * callers can catch the two password exceptions instead of parsing messages. RequiresPassword uses
 * SevenZipCli when that reports it can handle the file, and otherwise falls back to Open.
 */
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace ALNEVEX;

/// <summary>
/// ZIP / RAR / 7z を SharpCompress で開く。
/// </summary>
public static class ArchiveOpener
{
    public static IArchive Open(string sourcePath, string? password = null)
    {
        try
        {
            var readerOptions = ArchivePathEncoding.CreateReaderOptions(password);
            var ext = Path.GetExtension(sourcePath);

            // The extension test ignores case, so "BACKUP.ZIP" takes the ZIP branch; any other
            // extension throws NotSupportedException, which the filter below leaves unwrapped.
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return ArchiveFactory.OpenArchive(sourcePath, readerOptions);
            }

            if (ext.Equals(".rar", StringComparison.OrdinalIgnoreCase))
            {
                return RarArchive.OpenArchive(sourcePath, readerOptions);
            }

            if (ext.Equals(".7z", StringComparison.OrdinalIgnoreCase))
            {
                return SevenZipArchive.OpenArchive(sourcePath, readerOptions);
            }

            throw new NotSupportedException($"SharpCompress cannot open '{ext}'.");
        }
        catch (Exception ex) when (ex is not NotSupportedException)
        {
            throw ArchivePassword.WrapIfPasswordFailure(ex, sourcePath);
        }
    }

    /// <summary>暗号化済みアーカイブかどうか（開けない場合は false）。</summary>
    public static bool RequiresPassword(string sourcePath)
    {
        if (SevenZipCli.CanUseCli(sourcePath))
        {
            try
            {
                return SevenZipCli.ProbeRequiresPassword(sourcePath);
            }
            catch
            {
                // A failing CLI probe is reported as not encrypted, without trying SharpCompress.
                return false;
            }
        }

        try
        {
            using var archive = Open(sourcePath);
            // Some formats fail on decryption only when data is read, so one byte is read from
            // each file entry until one fails with a password error; directories are skipped
            // because they have no stream.
            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
            {
                try
                {
                    using var stream = entry.OpenEntryStream();
                    _ = stream.Read(new byte[1], 0, 1);
                }
                catch (Exception ex) when (ArchivePassword.IsPasswordRequired(ex) || ArchivePassword.IsWrongPassword(ex))
                {
                    return true;
                }
            }

            return false;
        }
        catch (ArchivePasswordRequiredException)
        {
            return true;
        }
        catch (ArchiveWrongPasswordException)
        {
            return true;
        }
        catch (Exception ex) when (ArchivePassword.IsPasswordRequired(ex) || ArchivePassword.IsWrongPassword(ex))
        {
            return true;
        }
        catch
        {
            // Any other failure, such as an unreadable archive, is reported as not encrypted.
            return false;
        }
    }
}
