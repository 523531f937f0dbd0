namespace ALNEVEX.Installation;

public sealed partial record ShellRegistrationStatus
{
	public string Summary
	{
		get
		{
			// Checks run in priority order and only the first failure is reported, so a missing
			// DLL hides an unregistered handler.
			if (IsHealthy)
				return "登録済み — エクスプローラー右クリックが利用できます。";
			if (!ShellDllPresent)
				return "DORROVIK-BOX.Shell.dll が見つかりません。修復インストールを試してください。";
			if (!InprocRegistered)
				return "Shell 拡張が未登録です。「Shell を登録」を実行してください。";
			if (!InprocPathMatchesInstall)
				return "登録 DLL のパスが一致しません:\n" + RegisteredDllPath;
			if (!ContextHandlerOnFiles || !ContextHandlerOnDirectories)
				return "コンテキストメニューの登録が不完全です。再登録してください。";
			// Reached when the only failing check is CliPresent, because no earlier branch tests
			// it.
			return "状態を確認できませんでした。";
		}
	}
}
