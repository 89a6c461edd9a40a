#!/usr/bin/env bash
# Builds every part into run/, then runs the xunit tests under Mono and prints "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build NetSim.slnx -nologo -v q
mkdir -p tests/results
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
# The GUI tests make Windows Forms, which need an X display: without one they get a virtual one.
xvfb=""
[ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
$xvfb mono "$runner" tests/bin/NetSim.Tests.dll -noshadow -xml tests/results/results.xml "$@"
code=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('tests/results/results.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
exit $code
