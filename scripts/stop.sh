#!/bin/bash
# Stops what scripts/start.sh started, by pid.
cd "$(dirname "$0")/.."
RUN=$(pwd)/run
for f in $RUN/*.lock $RUN/*.pid; do
  [ -f "$f" ] && kill -TERM $(cat "$f") 2>/dev/null; rm -f "$f"
done
exit 0
