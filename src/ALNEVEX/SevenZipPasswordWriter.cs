/*
 * Passes password-protected 7z creation straight to SevenZipCli.CompressDirectory, so it has the
 * same 7-Zip requirement, header encryption and progress behavior.
 */
namespace ALNEVEX;

/// <summary>パスワード付き 7z は 7-Zip CLI で作成する（埋め込み LZMA の Password 設定は使わない）。</summary>
internal static class SevenZipPasswordWriter
{
    public static void CompressDirectory(
        string sourceDirectory,
        string destinationPath,
        string password,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        SevenZipCli.CompressDirectory(
            sourceDirectory,
            destinationPath,
            password,
            progress,
            cancellationToken);
    }
}
