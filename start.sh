#!/bin/sh
# Starts DORROVIK-BOX.exe under Mono (README, "Start"). The build lays the stand-ins beside the exe;
# the exe's folder goes on PATH for regsvr32.exe and ie4uinit.exe. Mono reports the Windows system
# folder as "", so the code looks for ie4uinit.exe in the working directory: verbs that take no
# paths run from the exe's folder, while compress and extract keep the caller's folder for their
# relative paths. Without a display, the program runs under xvfb-run.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$here/src/ALNEVEX.Cli/bin/Release/net48
[ -f "$out/DORROVIK-BOX.exe" ] || dotnet build "$here/DORROVIK-BOX.slnx" -c Release -nologo -v quiet -clp:"ErrorsOnly;NoSummary" >&2
export PATH="$out:$PATH"
case "$(printf '%s' "${1:-}" | tr '[:upper:]' '[:lower:]')" in
	compress|c|extract|decompress|x) ;;
	*) cd "$out" ;;
esac
if [ -z "${DISPLAY:-}" ]; then
	exec xvfb-run -a mono "$out/DORROVIK-BOX.exe" "$@"
fi
exec mono "$out/DORROVIK-BOX.exe" "$@"
