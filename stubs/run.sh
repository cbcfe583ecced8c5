#!/usr/bin/env bash
# The start command: builds the solution, points the app's settings at the stand-ins on
# 127.0.0.1 and runs TorroRel.exe under Mono (under xvfb-run when there is no DISPLAY).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
dotnet build TorroRel.sln -nologo -v q
exe="$root/src/bin/Debug/net48/TorroRel.exe"

# Mono keeps user settings in LocalApplicationData/<company>/<exe>_Url_<sha1 of the exe's URL>.
python3 - "$exe" "http://127.0.0.1:${PORTAL_PORT:-8765}/" "127.0.0.1:${VPN_PORT:-7505}" <<'PY'
import hashlib, os, re, sys
exe, portal, vpn = sys.argv[1:]
home = os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share")
folder = os.path.join(home, "TorroRel", "TorroRel.exe_Url_" + hashlib.sha1(("file://" + exe).encode()).hexdigest())
path = os.path.join(folder, "user.config")
os.makedirs(folder, exist_ok=True)
text = open(path).read() if os.path.exists(path) else (
    '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n  <configSections>\n'
    '    <sectionGroup name="userSettings" type="System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089">\n'
    '      <section name="TorroRel.Properties.Settings" type="System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" allowExeDefinition="MachineToLocalUser" requirePermission="false" />\n'
    '    </sectionGroup>\n  </configSections>\n  <userSettings><TorroRel.Properties.Settings>\n'
    '</TorroRel.Properties.Settings></userSettings>\n</configuration>\n')
for name, value in (("PortalRoot", portal), ("VpnServiceEndpoint", vpn)):
    text = re.sub(r'\s*<setting name="%s" serializeAs="String">\s*<value>[^<]*</value>\s*</setting>' % name, "", text)
    text = text.replace("</TorroRel.Properties.Settings>",
        '  <setting name="%s" serializeAs="String">\n    <value>%s</value>\n  </setting>\n</TorroRel.Properties.Settings>' % (name, value))
open(path, "w").write(text)
PY

# The stand-ins run until the app exits.
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
standin() { mono "$@" & pids+=($!); }
# stand-ins
standin stubs/Portal/bin/Debug/net48/Portal.exe --port "${PORTAL_PORT:-8765}"
standin stubs/VpnService/bin/Debug/net48/VpnService.exe --port "${VPN_PORT:-7505}"

# The browser stand-in answers the app's xdg-open.
export PATH="$root/stubs/Browser:$PATH"
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a mono "$exe" "$@"
else
    mono "$exe" "$@"
fi
