#!/usr/bin/env bash
# Installs what the build needs, builds every part and runs the tests under Mono.
# Usage: bash build.sh            (build and test)
#        bash build.sh --no-test  (build only)
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-complete gcc libc6-dev"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi

dotnet build LANDETRO.Directory.slnx -nologo -v quiet
# The web application's folder takes its place in the installation layout beside the service.
ln -sfn ../LANDETRO.Directory.UI install/UI

[ "${1:-}" = "--no-test" ] && exit 0

nuget_root=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$nuget_root/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mkdir -p TestResults
set +e
mono "$runner" tests/LANDETRO.Tests/bin/Debug/net48/LANDETRO.Tests.dll -xml TestResults/results.xml
status=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("TestResults/results.xml").getroot().find("assembly")
total, failed, errors = int(a.get("total")), int(a.get("failed")), int(a.get("errors"))
print("%d passed, %d failed" % (total - failed - int(a.get("skipped")), failed + errors))
PY
exit $status
