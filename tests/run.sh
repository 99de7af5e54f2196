#!/usr/bin/env bash
# Builds everything, runs every test under Mono and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build BRIMEVEL.slnx -c Release -nologo -v:q
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/BRIMEVEL.Tests.dll -noshadow -xml tests/bin/results.xml
status=$?
set -e
python3 - tests/bin/results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
total, failed, skipped, errors = (int(a.get(k)) for k in ('total', 'failed', 'skipped', 'errors'))
print("%d passed, %d failed" % (total - failed - skipped, failed + errors))
PY
exit $status
