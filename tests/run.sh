#!/bin/bash
# Builds the solution, then runs each test class in a test host of its own: the pages' statics and
# WinForms' message loop under Mono belong to the process, so one class can't leave them to the next.
cd "$(dirname "$0")/.." || exit 1
dotnet build SuperPack.sln -v q -nologo | grep -E "error|Elapsed" ; [ "${PIPESTATUS[0]}" = 0 ] || exit 1
passed=0; failed=0
for c in $(grep -ho "public sealed class [A-Za-z]*Tests" tests/SuperPack.Tests/*.cs | awk '{print $4}' | sort); do
  out=$(timeout 900 dotnet test tests/SuperPack.Tests --no-build --filter "FullyQualifiedName~ObvoTor.SuperPack.Tests.$c." 2>&1)
  code=$?
  echo "$out" | grep -E "^\s*Failed |Error Message|^\s+[A-Za-z].*Exception|Passed!|Failed!|Aborted"
  p=$(echo "$out" | grep -oE "Passed: +[0-9]+" | grep -oE "[0-9]+" | tail -1); f=$(echo "$out" | grep -oE "Failed: +[0-9]+" | grep -oE "[0-9]+" | tail -1)
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
  [ $code = 0 ] || [ "${f:-0}" -gt 0 ] || failed=$((failed + 1))
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
