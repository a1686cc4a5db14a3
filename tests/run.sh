#!/usr/bin/env bash
# Builds SelviNia, the device stand-in and the tests, then runs the tests under Xvfb with the
# pseudo-terminal line-control library preloaded. Last line: "N passed, N failed".
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top" || exit 2
gcc -shared -fPIC -O2 -o stubs/ptyserial.so stubs/ptyserial.c -ldl || exit 1
dotnet build tests/SelviNia.Tests/SelviNia.Tests.csproj -nologo -v q -clp:ErrorsOnly || exit 1
dotnet build stubs/ModbusSim/ModbusSim.csproj -nologo -v q -clp:ErrorsOnly || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp)
LD_PRELOAD="$top/stubs/ptyserial.so" xvfb-run -a -s "-screen 0 1280x1024x24" \
  mono "$runner" tests/SelviNia.Tests/bin/Debug/net48/SelviNia.Tests.dll -parallel none -noshadow "$@" 2>&1 | tee "$out"
status=${PIPESTATUS[0]}
line=$(grep -E '^=== TEST EXECUTION SUMMARY|Total: [0-9]+' "$out" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
[[ $total =~ ^[0-9]+$ ]] || { echo "0 passed, 1 failed"; exit 1; }
rm -f "$out"
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[[ $status -eq 0 && $failed -eq 0 && $errors -eq 0 ]]
