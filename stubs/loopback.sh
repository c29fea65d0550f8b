#!/bin/bash
# Stand-in for the serial device: a loopback plug. socat makes a pseudo-terminal at the path given,
# and every byte written to it comes straight back.
# Usage: stubs/loopback.sh /tmp/ttyCodeUP
exec socat pty,raw,echo=0,link="$1" PIPE
