#!/usr/bin/env bash
# Baut alles (Stand-ins unter stubs/ eingeschlossen) und fuehrt die Tests unter Mono aus.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Elster.sln -c Release
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Renlarex.Shared.Elster.Tests/bin/Release/net48/Renlarex.Shared.Elster.Tests.dll -parallel none -noshadow \
    -xml tests/Renlarex.Shared.Elster.Tests/bin/Release/net48/ergebnis.xml
grep -o '<assembly [^>]*' tests/Renlarex.Shared.Elster.Tests/bin/Release/net48/ergebnis.xml \
    | sed -E 's/.* passed="([0-9]+)" failed="([0-9]+)".*/\1 passed, \2 failed/'
