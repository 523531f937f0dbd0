using Xunit;

namespace ALNEVEX.Tests;

public class PasswordRuleTests
{
    [Theory]
    [InlineData("ERROR: Wrong password : a.txt", true, false)]
    [InlineData("Cannot open encrypted archive. Wrong password?", true, false)]
    [InlineData("パスワードが正しくありません。", true, false)]
    [InlineData("Data Error in encrypted file", false, true)]
    [InlineData("このファイルは暗号化されています", false, true)]
    [InlineData("CRC Failed : a.txt", false, false)]
    public void MessagesAreClassifiedWrongBeforeRequired(string message, bool wrong, bool required)
    {
        var ex = new InvalidOperationException(message);

        Assert.Equal(wrong, ArchivePassword.IsWrongPassword(ex));
        Assert.Equal(required, ArchivePassword.IsPasswordRequired(ex));
    }

    [Fact]
    public void WrappingTypesPasswordFailuresAndKeepsTheRest()
    {
        var unrelated = new IOException("disk full");
        var typed = ArchivePassword.Required("a.7z");

        var wrong = Assert.IsType<ArchiveWrongPasswordException>(
            ArchivePassword.WrapIfPasswordFailure(new Exception("bad password"), "a.7z"));
        var required = Assert.IsType<ArchivePasswordRequiredException>(
            ArchivePassword.WrapIfPasswordFailure(new Exception("entry is encrypted"), "a.7z"));

        Assert.Equal("a.7z", wrong.ArchivePath);
        Assert.Equal("bad password", wrong.InnerException!.Message);
        Assert.Equal("entry is encrypted", required.InnerException!.Message);
        Assert.Same(unrelated, ArchivePassword.WrapIfPasswordFailure(unrelated));
        Assert.Same(typed, ArchivePassword.WrapIfPasswordFailure(typed));
        Assert.True(ArchivePassword.IsPasswordRequired(typed));
    }

    [Theory]
    [InlineData("7-Zip が終了コード 2 で失敗しました。", "解凍に失敗しました。アーカイブが壊れているか、パスワードが必要な可能性があります。")]
    [InlineData("7-Zip (7za.exe) not found", "7-Zip (7za.exe) が見つかりません。DORROVIK-BOX を再インストールしてください。")]
    [InlineData("7za: Wrong password", "パスワードが正しくありません。")]
    [InlineData("7za: encrypted header", "このアーカイブはパスワード保護されています。")]
    [InlineData("Access denied", "Access denied")]
    public void ExtractErrorsReadForTheUser(string message, string shown)
    {
        Assert.Equal(shown, Program.GetExtractErrorMessage(new InvalidOperationException(message)));
    }
}
