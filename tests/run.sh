#!/bin/bash
# Builds wsddph, the stand-ins in stubs/ and the tests, puts a test certificate with its key into Mono's
# CurrentUser\My when it is not there, then runs the tests under Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -c Release
if ! certmgr -list -c My 2>/dev/null | grep -q "CN=WSDD Test"; then
  d=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$d/k.pem" -out "$d/c.pem" -days 3650 -subj "/CN=WSDD Test"
  openssl pkcs12 -export -inkey "$d/k.pem" -in "$d/c.pem" -out "$d/c.pfx" -passout pass:wsdd -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  openssl x509 -in "$d/c.pem" -outform DER -out "$d/c.cer"
  certmgr -importKey -c -p wsdd My "$d/c.pfx"
  certmgr -add -c My "$d/c.cer"
fi
# A run takes under a minute; a window left open by a failed test would keep the runner from ending.
# Mono's WinForms seldom crashes the runner itself (SIGSEGV in libX11, no summary printed): such a run is repeated once.
for pokus in 1 2; do
  timeout 1200 xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll -noshadow "$@" 2>&1 | tee tests/bin/vystup.log
  rc=${PIPESTATUS[0]}
  grep -q "=== TEST EXECUTION SUMMARY ===" tests/bin/vystup.log && break
done
exit $rc
