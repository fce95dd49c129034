#!/usr/bin/env bash
# STAND-IN for the preamp update server: zips the stand-in bundle of bundle/ into PreAmp.zip and
# PreAmpOEM.zip, puts them beside OEMConfig.dat in a temporary folder and serves that folder on
# 127.0.0.1 with Python's http.server. Point PREAMP_UPDATE_URL at http://127.0.0.1:PORT/.
# Usage: serve.sh [PORT]   (default 8765; runs in the foreground)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8765}
www=$(mktemp -d)
python3 - "$here" "$www" <<'PY'
import os, sys, zipfile
here, www = sys.argv[1], sys.argv[2]
bundle = os.path.join(here, 'bundle')
for name in ('PreAmp.zip', 'PreAmpOEM.zip'):
    with zipfile.ZipFile(os.path.join(www, name), 'w') as z:
        for f in sorted(os.listdir(bundle)):
            z.write(os.path.join(bundle, f), f)
PY
cp "$here/OEMConfig.dat" "$www/"
cd "$www"
exec python3 -m http.server "$port" --bind 127.0.0.1
