#!/usr/bin/env bash
# Builds the solution and runs every test under Mono. Usage: bash run-tests.sh [xunit.console options]
# The runner is copied beside the tests and runs them in its own AppDomain, so the program folder
# the libraries write under (data\, Logs\) is the tests' own output folder, with a trailing
# separator as on Windows.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BackEnd.sln -nologo -v:q
out=tests/bin/Debug/net48
# The client's window needs a display: a virtual one when there is none, on a free display
# number that Xvfb writes out once it accepts connections.
if [ -z "${DISPLAY:-}" ] && command -v Xvfb >/dev/null; then
  rm -f "$out/display"
  Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$out/display" >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null' EXIT
  for _ in $(seq 100); do [ -s "$out/display" ] && break; sleep 0.1; done
  export DISPLAY=":$(cat "$out/display")"
fi
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* "$out/"
# The tests' settings (the service's and the client's) are the runner's, the process's, configuration.
cp tests/App.config "$out/xunit.console.exe.config"
log="$out/xunit.log"
mono "$out/xunit.console.exe" "$out/BackEnd.Tests.dll" -noappdomain -parallel none "$@" > "$log" 2>&1 &
pid=$!
tail -n +1 -f --pid=$pid "$log" &
# Mono can hang at exit on a thread left waiting inside HttpWebRequest: once the summary is out,
# the runner gets a minute to end, then its result is taken from the summary.
# A run still going after 20 minutes is stuck: its threads are dumped to the log and it fails.
deadline=$((SECONDS + 1200))
while kill -0 $pid 2>/dev/null; do
  if [ $SECONDS -gt $deadline ]; then
    kill -QUIT $pid; sleep 2; kill -9 $pid
    echo "(the runner was stopped after 20 minutes)"
    break
  fi
  if grep -q 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$log"; then
    for _ in $(seq 60); do kill -0 $pid 2>/dev/null || break; sleep 1; done
    kill -9 $pid 2>/dev/null && echo "(the runner did not exit after its summary and was stopped)"
    break
  fi
  sleep 1
done
rc=0; wait $pid || rc=$?
if [ $rc -gt 128 ]; then grep -q 'Errors: 0, Failed: 0' "$log" && rc=0 || rc=1; fi
sleep 1
exit $rc
