#!/usr/bin/env bash
# Builds the plug-in and starts it in the host stand-in (see README): bash stubs/start.sh [drawing]
# It works on copies: the sample drawings are copied to .run/ once, and the translator stand-in
# keeps its data in stubs/translator/data.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/SolnoRo/SolnoRo.csproj" -c Release -v q -nologo >&2
plugin="$root/SolnoRo/bin/Release/net48"
echo "$root/stubs/translator/app/renletro_acad_tran" > "$plugin/py_app_path.txt"
mkdir -p "$root/.run"
cp -n "$root"/stubs/drawings/*.dwg "$root/.run/"
export PATH="$root/stubs/bin:$PATH"
exec mono "$root/stubs/AcadHost/bin/Release/net48/AcadHost.exe" "$plugin/SolnoRo.dll" "$root/.run/${1:-plan-a.dwg}"
