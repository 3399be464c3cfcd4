#!/usr/bin/env bash
# Stand-in for GSM modems on serial ports: starts modem.py emulators, each behind its own socat pseudo-terminal pair.
# Запуск: stubs/modem/start-modems.sh [stop]
# Окружение: RUN_DIR (по умолчанию <репозиторий>/.run), CONTROL_PORT_BASE (по умолчанию 7101),
# MODEM_USSD=0 — модемы не отвечают на USSD.
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
RUN_DIR="${RUN_DIR:-$HERE/../../.run}"
CONTROL_PORT_BASE="${CONTROL_PORT_BASE:-7101}"
PIDS="$RUN_DIR/modems.pids"
mkdir -p "$RUN_DIR"
RUN_DIR="$(cd "$RUN_DIR" && pwd)"

if [[ -f "$PIDS" ]]; then
  while read -r pid; do kill "$pid" 2>/dev/null || true; done < "$PIDS"
  rm -f "$PIDS"
fi
[[ "${1:-}" == "stop" ]] && exit 0

command -v socat >/dev/null || { echo "нужен socat (apt-get install socat)" >&2; exit 1; }

# имя | IMEI | IMSI | ICCID | номер | оператор | CNUM и книга ON знают номер (1/0)
MODEMS=(
  "modem1|356938035643809|722310123456789|8954010123456789012|+5491123456789|Claro AR|1"
  "modem2|356938035643817|744040987654321|8959504098765432109|+595981123456|Tigo PY|0"
  "modem3|356938035643825|722070111222333|8954070111222333444|+5491134567890|Movistar AR|0"
)

n=0
for spec in "${MODEMS[@]}"; do
  IFS='|' read -r name imei imsi iccid number operator known <<< "$spec"
  port=$((CONTROL_PORT_BASE + n))
  rm -f "$RUN_DIR/$name" "$RUN_DIR/$name.dev"
  socat "pty,raw,echo=0,link=$RUN_DIR/$name" "pty,raw,echo=0,link=$RUN_DIR/$name.dev" >/dev/null 2>&1 &
  echo $! >> "$PIDS"
  for _ in $(seq 50); do [[ -e "$RUN_DIR/$name.dev" ]] && break; sleep 0.1; done
  python3 "$HERE/modem.py" --device "$RUN_DIR/$name.dev" --control-port "$port" \
    --imei "$imei" --imsi "$imsi" --iccid "$iccid" --number "$number" --operator "$operator" \
    --cnum "$known" --phonebook "$known" --ussd "${MODEM_USSD:-1}" > "$RUN_DIR/$name.log" 2>&1 &
  echo $! >> "$PIDS"
  echo "$RUN_DIR/$name  (SMS: curl -s --data-urlencode sender=+5491100000000 --data-urlencode text=Hola http://127.0.0.1:$port/sms)"
  n=$((n + 1))
done
