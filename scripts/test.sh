#!/bin/bash
# Builds Back end and runs all the tests; the last line says "N passed, N failed".
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Backend.sln || exit 1
# LiveData's tests need MariaDB on 127.0.0.1 with 019's schema: start it unless it runs, apply the schema.
install -d -o mysql -g mysql /run/mysqld
mariadb-admin ping >/dev/null 2>&1 || (mariadbd --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb < DRANOTRA.Kernel.LiveData.DAL/LiveData.sql || exit 1
dotnet test tests/Backend.Tests.csproj --no-build 2>&1 | tee run-tests.log
status=${PIPESTATUS[0]}
awk '/^(Passed|Failed)! +- Failed:/{gsub(",","");f+=$4;p+=$6} END{printf "%d passed, %d failed\n",p,f}' run-tests.log
exit $status
