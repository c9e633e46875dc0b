#!/bin/bash
# Starts the agent manager (005) on Linux, as root, after the solution is built: in a network
# namespace that holds only lo (its mDNS responder sends on every interface it finds), with the
# NATS relay stand-in placed where OptionsHelper's allow-list permits it and the USB-manager and
# camera gRPC stand-ins running. Already inside such a namespace it starts there.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ "$(ip -o link show | wc -l)" != 1 ]; then
    ns=agentmgr
    ip netns list | grep -qw $ns || ip netns add $ns
    ip netns exec $ns ip link set lo up
    ip netns exec $ns ip link set lo multicast on
    ip netns exec $ns ip route replace 224.0.0.0/4 dev lo
    exec ip netns exec $ns bash "$here/run-linux.sh" "$@"
fi
install -D -m 755 "$here/../stubs/workplace_nats_relay.exe" /usr/share/Welvitec/Workplace/workplace_nats_relay.exe
install -D -m 644 "$here/Scripts/BundleLogs.ps1" /usr/share/Welvitec/Workplace/Scripts/BundleLogs.ps1
# The compute reboot's OS commands are stand-ins that only record the call; pwsh bundles the logs.
export PATH="$here/../stubs/os:$PATH:$HOME/.dotnet/tools"
dotnet "$here/../stubs/DeviceServices/bin/Debug/net10.0/DeviceServices.dll" &
trap "kill $!" EXIT
cd "$here/bin/Debug/net10.0"
# The compute firmware version is the version of the service manager (004) built beside it.
dotnet WelvitecAgentManagerService.dll --RelayServerConfig:DaltaBexExePath="$here/../DaltaBex/bin/Debug/net10.0/DaltaBex.dll" "$@"
