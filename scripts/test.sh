#!/bin/bash
# Builds Back end and runs all the tests; the last line says "N passed, N failed".
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Backend.sln || exit 1
dotnet test tests/Backend.Tests.csproj --no-build 2>&1 | tee run-tests.log
status=${PIPESTATUS[0]}
awk '/^(Passed|Failed)! +- Failed:/{gsub(",","");f+=$4;p+=$6} END{printf "%d passed, %d failed\n",p,f}' run-tests.log
exit $status
