#!/bin/bash
# Installs what the build and the tests need, builds, and runs the tests inside a network
# namespace of their own (loopback, and a veth pair 10.99.0.1/29 - 10.99.0.2/29 for the search
# jobs, which scan the local subnet). Extra arguments go to `dotnet test`.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for package in mono-complete xvfb xauth psmisc iproute2 sqlite3; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    apt-get install -y -qq $missing
fi
dotnet build tests/cysarex.Tests
namespace="cysarex-test-$$"
ip netns add "$namespace"
trap 'ip netns del "$namespace"' EXIT
ip -n "$namespace" link set lo up
ip -n "$namespace" link add veth0 type veth peer name veth1
ip -n "$namespace" addr add 10.99.0.1/29 dev veth0
ip -n "$namespace" addr add 10.99.0.2/29 dev veth1
ip -n "$namespace" link set veth0 up
ip -n "$namespace" link set veth1 up
ip netns exec "$namespace" env MONO_IOMAP=all LANG=C.UTF-8 xvfb-run -a dotnet test tests/cysarex.Tests --no-build "$@"
