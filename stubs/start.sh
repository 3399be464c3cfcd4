#!/usr/bin/env bash
# Starts every stand-in of stubs/ (three GSM modems, OnlineSIM, SimAggregator, HeroSMS) and Redis in the background.
# Логи и pid-файлы — в .run/; остановка: stubs/start.sh stop
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=.run
mkdir -p "$RUN"

if [[ -f "$RUN/stubs.pids" ]]; then
    while read -r pid; do kill "$pid" 2>/dev/null || true; done < "$RUN/stubs.pids"
    rm -f "$RUN/stubs.pids"
fi
stubs/modem/start-modems.sh stop
[[ "${1:-}" == "stop" ]] && exit 0

if ! command -v redis-server >/dev/null || ! command -v socat >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server socat >/dev/null
fi
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes

stubs/modem/start-modems.sh
dotnet build stubs/herosms -v q -nologo >/dev/null
(cd stubs/onlinesim && { [[ -d node_modules ]] || npm ci --no-audit --no-fund >/dev/null; })

nohup stubs/onlinesim/start.sh --token onlinesim-key --balance 900 > "$RUN/onlinesim.log" 2>&1 &
echo $! >> "$RUN/stubs.pids"
nohup python3 stubs/simaggregator/simaggregator.py --jwt sa-jwt > "$RUN/simaggregator.log" 2>&1 &
echo $! >> "$RUN/stubs.pids"
nohup dotnet run --no-build --project stubs/herosms -- --Port=8095 --Login=user@example.com --Password=hero-pass --ApiKey=hero-key \
    > "$RUN/herosms.log" 2>&1 &
echo $! >> "$RUN/stubs.pids"
echo "OnlineSIM :2053, SimAggregator cloud :8090 / local :8081, HeroSMS :8095, Redis :6379 — логи в $RUN/"
