#!/usr/bin/env bash
# Installs what the build and the tests need, builds the solution and runs every test project.
# Prints a last line "N passed, N failed" summed over the test projects.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

need=()
command -v mono >/dev/null || need+=(mono-complete)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/x86_64-linux-gnu/libgdiplus.so.0 ] || need+=(libgdiplus)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >/dev/null
# The agent runs package scripts inside pwsh, which the engine finds through PATH.
export PATH="$PWD/.tools:$PATH"

dotnet build MelriVik.sln -c Release -nologo -v q

passed=0; failed=0; status=0
for proj in tests/*/*.csproj; do
  [ -e "$proj" ] || continue
  log=$(mktemp)
  xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test "$proj" -c Release -nologo 2>&1 | tee "$log" || status=1
  passed=$((passed + $(awk -F'Passed: +' 'NF>1{split($2,a,",");n+=a[1]}END{print n+0}' "$log")))
  failed=$((failed + $(awk -F'Failed: +' 'NF>1{split($2,a,",");n+=a[1]}END{print n+0}' "$log")))
  rm -f "$log"
done
echo "$passed passed, $failed failed"
exit $status
