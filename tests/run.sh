#!/bin/bash
# Builds the solution, then runs every test inside a network namespace that holds only lo:
# the mDNS responder (006, and 005 which starts it) multicasts on every interface it finds.
# Needs root (ip netns). Packages are restored by the build, before entering the namespace.
set -e
cd "$(dirname "$0")/.."
# pwsh (the PowerShell dotnet tool) runs 005's log bundling and BIOS scripts
export PATH="$PATH:$HOME/.dotnet/tools"
dotnet build Program.sln
ip netns list | grep -qw progtest || ip netns add progtest
ip netns exec progtest ip link set lo up
ip netns exec progtest ip link set lo multicast on
ip netns exec progtest ip route replace 224.0.0.0/4 dev lo
ip netns exec progtest dotnet test Program.sln --no-build -m:1 "$@"
