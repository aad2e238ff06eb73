#!/usr/bin/env bash
# Stand-in for the CheckPrinter Pro update server: the web address that publishes the release
# manifest (manifest.json) which ApplicationUpdateChecker reads for "Check for updates" in Help / About.
# It writes a manifest announcing the version you give, with the project's own
# ReleaseManifestGenerator.Create + WriteAsync (run through Mono's csharp shell) over the built App
# exe, and serves that folder over plain HTTP on 127.0.0.1 only. It offers nothing to download.
#
# Usage: stubs/update-server/serve.sh VERSION [PORT]
#   VERSION  the version the manifest announces, e.g. 2.1.0 (digits and dots)
#   PORT     the port on 127.0.0.1, default 8080; the manifest is http://127.0.0.1:PORT/manifest.json
# Environment (optional):
#   APP_EXE             file described as the executable (default: the App's Debug build output)
#   INSTALLER           file described as the installer (default: APP_EXE)
#   INFRASTRUCTURE_DLL  CheckPrinterPro.Infrastructure.dll (default: its Debug build output)
#   SITE_DIR            folder to write and serve (default: a new temporary folder)
set -euo pipefail

version="${1:?usage: serve.sh VERSION [PORT]}"
port="${2:-8080}"
[[ "$version" =~ ^[0-9]+(\.[0-9]+){1,3}$ ]] || { echo "VERSION must look like 2.1.0" >&2; exit 2; }
[[ "$port" =~ ^[0-9]+$ ]] || { echo "PORT must be a number" >&2; exit 2; }

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
export MANIFEST_VERSION="$version"
export APP_EXE="${APP_EXE:-$root/CheckPrinterPro.App/bin/Debug/net48/CheckPrinterPro.App.exe}"
export INSTALLER="${INSTALLER:-$APP_EXE}"
infrastructure="${INFRASTRUCTURE_DLL:-$root/CheckPrinterPro.Infrastructure/bin/Debug/net48/CheckPrinterPro.Infrastructure.dll}"
export SITE_DIR="${SITE_DIR:-$(mktemp -d)}"
for file in "$APP_EXE" "$INSTALLER" "$infrastructure"; do
  [[ -f "$file" ]] || { echo "Not found: $file (build the solution first)" >&2; exit 1; }
done

# The values reach the C# code through the environment, so no path is pasted into code.
rm -f "$SITE_DIR/manifest.json"
csharp -r:"$infrastructure" -e '
var manifest = CheckPrinterPro.Infrastructure.Release.ReleaseManifestGenerator.Create(
    "CheckPrinter Pro", System.Environment.GetEnvironmentVariable("MANIFEST_VERSION"), "AnyCPU",
    System.DateTimeOffset.UtcNow, System.Environment.GetEnvironmentVariable("APP_EXE"),
    System.Environment.GetEnvironmentVariable("INSTALLER"), 1);
CheckPrinterPro.Infrastructure.Release.ReleaseManifestGenerator.WriteAsync(
    System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("SITE_DIR"), "manifest.json"),
    manifest).GetAwaiter().GetResult();'
# The csharp shell exits 0 even when its code fails, so the result is checked here.
[[ -f "$SITE_DIR/manifest.json" ]] || { echo "The manifest was not written." >&2; exit 1; }

echo "Serving $SITE_DIR/manifest.json (version $version) at http://127.0.0.1:$port/manifest.json"
exec python3 -m http.server --bind 127.0.0.1 --directory "$SITE_DIR" "$port"
