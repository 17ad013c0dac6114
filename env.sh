# The environment that the programs, the stand-ins and the tests need here; from the project's
# root: . ./env.sh
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/stubs"
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE=local:/tmp/eventlog
export LD_PRELOAD="$stubs/modemlines.so"
export PATH="$stubs:$PATH"
