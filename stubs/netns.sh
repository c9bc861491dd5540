#!/bin/bash
# A private network for trying discovery safely (discovery broadcasts on every interface, so it never runs on the
# host's network). Usage: NS=prefix stubs/netns.sh COMMAND...
# Makes network namespaces $NS-app and $NS-clk joined by a veth pair (app side 10.8.0.1/24, clock side
# 10.8.0.2-10.8.0.9/24), brings up lo in both, runs COMMAND in $NS-app with UUT_CLOCK_NS=$NS-clk in its
# environment (start stand-in clocks there with `ip netns exec $UUT_CLOCK_NS ...`), and afterwards kills what is
# left in both namespaces and removes them, even on failure. Needs root (or CAP_SYS_ADMIN/CAP_NET_ADMIN).
set -e
: "${NS:?set NS to a name prefix, e.g. NS=uutB}"
[ $# -gt 0 ] || { echo "usage: NS=prefix $0 COMMAND..." >&2; exit 2; }
app=$NS-app clk=$NS-clk
cleanup() {
    for n in $app $clk; do
        kill $(ip netns pids $n 2>/dev/null) 2>/dev/null || true
        ip netns del $n 2>/dev/null || true
    done
}
trap cleanup EXIT
trap 'exit 143' TERM INT HUP
cleanup
ip netns add $app
ip netns add $clk
ip link add veth-app netns $app type veth peer name veth-clk netns $clk
ip -n $app addr add 10.8.0.1/24 dev veth-app
for i in 2 3 4 5 6 7 8 9; do ip -n $clk addr add 10.8.0.$i/24 dev veth-clk; done
for n in $app $clk; do ip -n $n link set lo up; done
ip -n $app link set veth-app up
ip -n $clk link set veth-clk up
ip netns exec $app env UUT_CLOCK_NS=$clk "$@"
