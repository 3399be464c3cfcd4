#!/usr/bin/env bash
# Runs SimMiddleware.Api against the stand-ins that stubs/start.sh started: their settings as environment variables.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export ConnectionStrings__Default="Data Source=$ROOT/.run/simmiddleware.db"
export Modems__Ports__0="$ROOT/.run/modem1" Modems__Ports__1="$ROOT/.run/modem2" Modems__Ports__2="$ROOT/.run/modem3"
export Platforms__OnlineSim__ApiKey=onlinesim-key Platforms__OnlineSim__BaseUrl=http://127.0.0.1:2053/ \
       Platforms__OnlineSim__SocketUrl=http://127.0.0.1:2053
export Platforms__SimAggregator__JwtToken=sa-jwt Platforms__SimAggregator__DeviceToken=dev-1 \
       Platforms__SimAggregator__BaseUrl="${SA_BASE_URL-http://127.0.0.1:8081}" Platforms__SimAggregator__CloudUrl=http://127.0.0.1:8090
export Platforms__HeroSms__ApiKey=hero-key Platforms__HeroSms__Login=user@example.com Platforms__HeroSms__Password=hero-pass \
       Platforms__HeroSms__BaseUrl=http://127.0.0.1:8095
export Update__Url=http://127.0.0.1:8099
cd "$ROOT/src/SimMiddleware.Api"
exec dotnet run --urls http://127.0.0.1:5080 -- "$@"
