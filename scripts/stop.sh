#!/bin/bash
# Stops what scripts/start.sh started, by pid.
cd "$(dirname "$0")/.."
RUN=$(pwd)/run
# Newest first (the reverse of the order scripts/start.sh started them in), each given up to 10 s to end.
for f in $(ls -t $RUN/*.lock $RUN/*.pid 2>/dev/null); do
  p=$(cat "$f"); kill -TERM $p 2>/dev/null; rm -f "$f"
  for i in $(seq 50); do kill -0 $p 2>/dev/null || break; sleep 0.2; done
done
exit 0
