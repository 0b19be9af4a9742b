#!/usr/bin/env bash
# Builds, then runs the built installer under Mono as a user would, each case in a fresh home
# folder and run from it. Prints one line per failed check, then "N passed, N failed".
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
repo=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$repo" -nologo -v q || exit 1
setup=$repo/src/bin/Debug/net48/Setup.exe
work=$(mktemp -d)
passed=0 failed=0

check() { # check DESCRIPTION CONDITION
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
fresh() {
    export HOME=$(mktemp -d -p "$work")
    cd "$HOME" || exit 1
    app=$HOME/.local/share/Programs/EltaZo
}
run() { # run INSTALLER SWITCHES...; sets code
    timeout 60 "$repo/stubs/run" "$@"
    code=$?
}
entry() { # the uninstall entry's values, one NAME=VALUE a line
    csharp -e 'var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EltaZo");
        if (k != null) foreach (string n in k.GetValueNames()) print(n + "=" + k.GetValue(n));'
}
webview2() {
    csharp -e 'Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}").SetValue("pv", "120.0.0.0");'
}
setup_from() { # setup_from OUT [MCS OPTIONS]: Setup.cs compiled by Mono's compiler
    mcs -out:"$1" -r:System.Windows.Forms -r:System.IO.Compression -r:System.IO.Compression.FileSystem "${@:2}" "$repo/src/Setup.cs" >/dev/null
}

# 1. First install, silent, the switch in lower case.
fresh
run "$setup" /s
check "first install exits 2 without WebView2 (got $code)" '[ $code -eq 2 ]'
check "app files and Uninstall.exe unpacked" '[ -f "$app/EltaZo.exe" ] && [ -f "$app/Uninstall.exe" ]'
for lnk in "$HOME/Desktop/EltaZo.lnk" "$HOME/EltaZo.lnk"; do
    check "$lnk points at EltaZo.exe" 'grep -qx "TargetPath=$app/EltaZo.exe" "$lnk"'
done
values=$(entry)
check "uninstall entry's DisplayVersion" 'grep -qx "DisplayVersion=3.0.0" <<<"$values"'
check "uninstall entry's UninstallString" 'grep -qxF "UninstallString=\"$app/Uninstall.exe\" /uninstall" <<<"$values"'
check "uninstall entry's InstallLocation" 'grep -qxF "InstallLocation=$app" <<<"$values"'

# 2. Update, silent, with WebView2, while the app runs.
fresh
webview2
mkdir -p "$app/stale folder" "$app/EltaZo.exe.WebView2"
touch "$app/EltaZo.exe" "$app/stale.txt"
head -c 1048576 /dev/zero >"$app/EltaZo.exe.WebView2/profile.dat"
cp /bin/sleep "$HOME/EltaZo"
(trap '' TERM; exec "$HOME/EltaZo" 30) & # an app that does not close when asked
pid=$!
run "$setup" /S
check "update exits 0 with WebView2 (got $code)" '[ $code -eq 0 ]'
check "running EltaZo is ended" '! ps -o stat= -p $pid | grep -q "^[^Z]"'
check "WebView2 profile kept" '[ -f "$app/EltaZo.exe.WebView2/profile.dat" ]'
check "stale file and folder removed" '[ ! -e "$app/stale.txt" ] && [ ! -e "$app/stale folder" ]'
size=$(entry | sed -n 's/^EstimatedSize=//p')
check "EstimatedSize leaves the profile out (got ${size:-none})" '[ "${size:-1024}" -lt 1024 ]'
kill -9 $pid 2>/dev/null

# 3. Uninstall, silent, through the installed Uninstall.exe.
fresh
run "$setup" /S
run "$app/Uninstall.exe" /S /uninstall
check "uninstall exits 0 (got $code)" '[ $code -eq 0 ]'
check "shortcuts removed" '[ ! -e "$HOME/Desktop/EltaZo.lnk" ] && [ ! -e "$HOME/EltaZo.lnk" ]'
check "uninstall entry removed" '[ -z "$(entry)" ]'
for i in $(seq 20); do [ -e "$app" ] && sleep 0.5; done
check "install folder removed" '[ ! -e "$app" ]'

# 4. An installer without its payload fails.
fresh
setup_from "$work/NoPayload.exe"
run "$work/NoPayload.exe" /S
check "installer without app.zip exits 1 (got $code)" '[ $code -eq 1 ]'

# 5. Unpacking: folder entries, files in folders, and names that climb out are skipped.
fresh
python3 -c 'import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    z.writestr("data/empty/", ""); z.writestr("data/x.txt", "x"); z.writestr("../escape.txt", "x")' "$work/app.zip"
setup_from "$work/Payload.exe" -resource:"$work/app.zip",app.zip
run "$work/Payload.exe" /S
check "installer with a made payload exits 2 (got $code)" '[ $code -eq 2 ]'
check "folder entry written" '[ -d "$app/data/empty" ]'
check "file inside a folder written" '[ "$(cat "$app/data/x.txt")" = x ]'
check "entry climbing out of the install folder skipped" '[ ! -e "$app/../escape.txt" ]'

rm -rf "$work"
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
