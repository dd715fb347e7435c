#!/bin/bash
# End-to-end tests: builds Uninstaller.exe, runs it under Mono as a user would (Enter at the end) in a
# temporary sandbox with stubs/ first on PATH, and checks what it leaves behind.
cd "$(dirname "$0")/.." || exit 1
root=$PWD
dotnet build -nologo -v q || exit 1
exe=$root/bin/Debug/net48/Uninstaller.exe
app=$(sed -n 's/.*const string UygulamaAdi = "\(.*\)";/\1/p' src/Program.cs)
konfig=$(sed -n 's/.*const string KonfigAdi = "\(.*\)";/\1/p' src/Program.cs)
run_key=software/microsoft/windows/currentversion/run
uninstall_key=software/microsoft/windows/currentversion/uninstall

passed=0 failed=0 sandboxes=() pids=()
cleanup() { kill "${pids[@]}" 2>/dev/null; rm -rf "${sandboxes[@]}"; }
trap cleanup EXIT

check() { # name, then shell code that succeeds when the check holds
  if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
missing() { [ ! -e "$1" ]; }
contains() { grep -qF -- "$2" <<< "$1"; }

new_sandbox() {
  sb=$(mktemp -d)
  sandboxes+=("$sb")
  mkdir -p "$sb/home" "$sb/registry" "$sb/work"
}
values() { # registry key folder, then name/value pairs: writes Mono's values.xml for string values
  local dir=$1; shift
  mkdir -p "$dir"
  { echo "<values>"; while [ $# -gt 0 ]; do printf '<value name="%s"\ntype="string">%s</value>\n' "$1" "$2"; shift 2; done; echo "</values>"; } > "$dir/values.xml"
}
uninstaller() { # runs it as a user would; sets out and rc
  out=$(cd "$sb/work" && echo | env -u XDG_DATA_HOME HOME="$sb/home" MONO_REGISTRY_PATH="$sb/registry" \
    PATH="$sb/bin:$root/stubs:$PATH" mono "$exe" 2>&1)
  rc=$?
}
progress() { [ "$(grep -o '^% [0-9]*' <<< "$out" | tr '\n' ' ')" = "% 10 % 20 % 30 % 40 % 50 % 64 % 79 % 95 % 100 " ]; }

# A machine with the app installed, running and set to start.
new_sandbox
home=$sb/home lm=$sb/registry/LocalMachine cu=$sb/home/.mono/registry/CurrentUser
mkdir -p "$home/.local/share/$konfig" "$home/.local/share/Other" "$home/Desktop" "$sb/work/$app" "$home/.schtasks" "$home/.firewall"
touch "$home/.local/share/$konfig/settings" "$sb/work/$app/$app.exe" "$sb/work/$app.lnk" "$home/Desktop/$app.lnk" "$home/Desktop/Other.lnk" \
  "$home/.schtasks/$app" "$home/.schtasks/Other" "$home/.firewall/$app" "$home/.firewall/Other"
values "$lm/$run_key" "$app" "C:\\app.exe" Other "C:\\other.exe"
values "$cu/$run_key" "$app" "C:\\app.exe" Other "C:\\other.exe"
values "$lm/$uninstall_key/{1a2b3c4d-0000-1111-2222-333344445555}" DisplayName "$app 2.1.0" UninstallString "MsiExec.exe /X{1A2B3C4D-0000-1111-2222-333344445555}"
values "$lm/$uninstall_key/{99999999-0000-1111-2222-333344445555}" DisplayName "Other" UninstallString "MsiExec.exe /X{99999999-0000-1111-2222-333344445555}"
mkdir "$sb/bin" # MsiExec.exe that tells when it has finished
printf '#!/bin/bash\n"%s/stubs/MsiExec.exe" "$@"; echo "MsiExec.exe exited" >&2\n' "$root" > "$sb/bin/MsiExec.exe"
chmod +x "$sb/bin/MsiExec.exe"
cp /bin/sleep "$sb/$app"
"$sb/$app" 300 & pids+=($!)
disown
uninstaller
check "closes the running app" 'missing "/proc/${pids[0]}"'
check "deletes the user settings folder" 'missing "$home/.local/share/$konfig"'
check "keeps other user folders" 'test -d "$home/.local/share/Other"'
check "removes the app's Run value in HKLM, keeps another" '! grep -qF "name=\"$app\"" "$lm/$run_key/values.xml" && grep -q "name=\"Other\"" "$lm/$run_key/values.xml"'
check "removes the app's Run value in HKCU, keeps another" '! grep -qF "name=\"$app\"" "$cu/$run_key/values.xml" && grep -q "name=\"Other\"" "$cu/$run_key/values.xml"'
check "deletes the common shortcuts" 'missing "$sb/work/$app.lnk"'
check "deletes the desktop shortcut, keeps another" 'missing "$home/Desktop/$app.lnk" && test -e "$home/Desktop/Other.lnk"'
check "deletes the scheduled task, keeps another" 'missing "$home/.schtasks/$app" && test -e "$home/.schtasks/Other"'
check "deletes the firewall rule, keeps another" 'missing "$home/.firewall/$app" && test -e "$home/.firewall/Other"'
check "uninstalls the MSI product, keeps another" 'missing "$lm/$uninstall_key/{1a2b3c4d-0000-1111-2222-333344445555}" && test -d "$lm/$uninstall_key/{99999999-0000-1111-2222-333344445555}" && ! contains "$out" "UygulamayiKaldir"'
check "deletes the program folder once the uninstall has ended" 'missing "$sb/work/$app" && [[ $out == *"MsiExec.exe exited"*"% 95"* ]]'
check "prints progress through % 100 and exits 0 after Enter" 'progress && [ $rc -eq 0 ]'
check "every command the shell runs is there" '! contains "$out" "command not found"'

# Nothing installed: the registry steps fail, the rest goes on.
new_sandbox
uninstaller
check "empty machine: reports both Run keys missing, still finishes" 'contains "$out" "RegeditAyarlarniSil-1 işlemi yapılamadı" && contains "$out" "RegeditAyarlarniSil-2 işlemi yapılamadı" && progress && [ $rc -eq 0 ]'

# An Uninstall entry without a product code.
new_sandbox
values "$sb/registry/LocalMachine/$uninstall_key/legacy" DisplayName "$app" UninstallString "C:\\$app\\uninstall.exe"
uninstaller
check "entry without a product code: reported, left in place, still finishes" 'contains "$out" "UygulamayiKaldir işlemi yapılamadı" && test -d "$sb/registry/LocalMachine/$uninstall_key/legacy" && progress'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
