#!/usr/bin/env bash
# Builds the launcher, then runs each of its jobs as a user does: the built launcher alone in a
# fresh folder, and XDG_DATA_HOME (Mono's LocalApplicationData) pointed at another fresh folder.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q src/AlriVexLauncher.csproj || exit 1
out=stubs/Bridge/bin/Release/net48
app=$(mktemp -d) new=$(mktemp -d)
export XDG_DATA_HOME=$(mktemp -d)
trap 'rm -rf "$app" "$new" "$XDG_DATA_HOME"' EXIT
cp src/bin/Release/net48/AlriVexLauncher.exe "$app"
launch() { mono "$app/AlriVexLauncher.exe" "$@"; }

bundle_check()
{
    launch --bundle-check || return 1
    local dirs=("$XDG_DATA_HOME"/AlriVexSim/BridgeRuntime/*)
    rt=${dirs[0]}
    [ ${#dirs[@]} = 1 ] && [[ $(basename "$rt") =~ ^[0-9A-F]{20}-[0-9A-F]{12}-[0-9A-F]{12}$ ]] &&
    cmp "$out/PRIVOMEX-Bridge.exe" "$rt/PRIVOMEX-Bridge.exe" && cmp "$out/SimConnect.dll" "$rt/SimConnect.dll" &&
    cmp "$out/PRIVOMEX-Bridge.exe.config" "$rt/PRIVOMEX-Bridge.exe.config" &&
    cmp stubs/licenses/Bridge.txt "$rt/licenses/Bridge.txt" && cmp stubs/licenses/SimConnect.txt "$rt/licenses/SimConnect.txt" &&
    [ "$(head -c 4 "$rt/bundle-check.txt")" = PASS ] && grep -qxF "$rt" "$rt/bundle-check.txt"
}

self_test()
{
    launch --self-test && cmp "$app/packaged-self-test.txt" "$rt/Unified-self-test.txt"
}

no_argument()
{
    launch || return 1
    for i in $(seq 50); do [ -s "$rt/Bridge.log" ] && return 0; sleep 0.2; done
    return 1
}

# Reuse of the folder, a newer launcher with only a changed config in a folder of its own,
# then a changed runtime file refused in both failure reports.
runtime_rules()
{
    launch --bundle-check && [ $(ls "$XDG_DATA_HOME/AlriVexSim/BridgeRuntime" | wc -l) = 1 ] &&
    [ -z "$(find "$rt" -name '*.tmp')" ] || return 1
    cp "$out"/PRIVOMEX-Bridge.exe* "$out/SimConnect.dll" "$new" && echo '<!-- newer -->' >> "$new/PRIVOMEX-Bridge.exe.config" &&
    dotnet build -c Release -nologo -v q --no-dependencies src/AlriVexLauncher.csproj -p:Bridge="$new/" \
        -p:OutputPath="$new/bin/" -p:IntermediateOutputPath="$new/obj/" >/dev/null &&
    mono "$new/bin/AlriVexLauncher.exe" --self-test && [ $(ls "$XDG_DATA_HOME/AlriVexSim/BridgeRuntime" | wc -l) = 2 ] || return 1
    echo changed >> "$rt/SimConnect.dll"
    cp "$rt/SimConnect.dll" "$app/changed"
    launch --self-test
    [ $? = 1 ] && grep -q "A runtime file was changed" "$app/packaged-self-test-error.txt" || return 1
    xvfb-run -a bash -c 'mono "$0/AlriVexLauncher.exe" & pid=$!
        timeout 60 xdotool search --sync --name "AlriVex Bridge could not start" >/dev/null || { kill $pid; exit 2; }
        xdotool key Return; wait $pid' "$app"
    [ $? = 1 ] && cmp "$rt/SimConnect.dll" "$app/changed"
}

passed=0 failed=0
for t in bundle_check self_test no_argument runtime_rules
do
    if $t; then passed=$((passed + 1)); echo "ok $t"; else failed=$((failed + 1)); echo "FAILED $t"; fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
