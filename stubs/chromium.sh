#!/usr/bin/env bash
# The start: headless Chromium loads the stand-in extension in stubs/extension, which launches the
# native messaging host from a host manifest in a fresh profile. The extension's console is shown
# on stderr. Runs until stopped.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
name=native.messaging.host

if ! command -v chromium >/dev/null; then
    apt-get update && apt-get install -y chromium
fi
dotnet build "$root/src"

# An extension's ID is the SHA-256 of its public key, the first 32 hex digits mapped 0-9a-f to a-p.
key=$(sed -n 's/.*"key": *"\([^"]*\)".*/\1/p' "$root/stubs/extension/manifest.json")
id=$(echo "$key" | base64 -d | sha256sum | head -c 32 | tr 0-9a-f a-p)

profile=$(mktemp -d)
mkdir "$profile/NativeMessagingHosts"
cat > "$profile/NativeMessagingHosts/$name.json" <<MANIFEST
{
  "name": "$name",
  "description": "Relays between the extension and the desktop application",
  "path": "$root/src/bin/Debug/net10.0/NativeMessagingHost",
  "type": "stdio",
  "allowed_origins": ["chrome-extension://$id/"]
}
MANIFEST

exec chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run \
    --disable-background-networking --disable-component-update --disable-sync \
    --enable-logging=stderr --v=0 --user-data-dir="$profile" --load-extension="$root/stubs/extension" about:blank
