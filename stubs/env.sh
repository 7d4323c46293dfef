# Stand-in for the environment that Windows gives the tool set. The README's commands, .ci/run and
# the tests source it from the checkout's root: `. stubs/env.sh`.
COMMONDB_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")/.." && pwd)
# Lets the code's backslash paths (%IMPACT360DATADIR%\Logs\CommonDB, Databases\CommonDB\...) work.
export MONO_IOMAP=all
export IMPACT360DATADIR="${IMPACT360DATADIR:-$COMMONDB_ROOT/run/data}"
export XUNIT_CONSOLE="$(dotnet nuget locals global-packages --list | sed -n 's/^global-packages: //p')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Integrated Security under Mono asks GSSAPI (Debian's gss-ntlmssp), which takes its account from
# this file; the SQL Server stand-in accepts every login.
export NTLM_USER_FILE="${NTLM_USER_FILE:-$COMMONDB_ROOT/stubs/ntlm_user}"
export PROCESSOR_ARCHITECTURE=AMD64
# The Mono registry, where InstallerDB keeps its database properties (HKLM\SOFTWARE\Syravex\...).
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$COMMONDB_ROOT/run/registry}"
# The Windows API stand-in (libadvapi32.so, libkernel32.so, libuser32.so) is built into bin/.
export LD_LIBRARY_PATH="$COMMONDB_ROOT/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The regedit stand-in that .reg steps call is bin/regedit.
export PATH="$COMMONDB_ROOT/bin:$PATH"
