#!/usr/bin/env bash
# Builds the program, runs the real exe under Mono from another folder, as a user would, and checks
# its exit code and checkAD.txt for each case. Ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
exe="$PWD/src/bin/Debug/net48/cmdADValidar.exe"
answer="$PWD/src/bin/Debug/net48/checkAD.txt"
work=$(mktemp -d)
passed=0
failed=0

# check NAME ANSWER EXIT ARGS...: runs the exe with ARGS and expects ANSWER in checkAD.txt and EXIT.
check()
{
    local name=$1 want=$2 wantExit=$3 got gotExit
    shift 3
    rm -f "$answer"
    (cd "$work" && mono "$exe" "$@" > /dev/null 2>&1)
    gotExit=$?
    got=$(cat "$answer" 2>/dev/null || echo "(no file)")
    if [ "$got" = "$want" ] && [ "$gotExit" = "$wantExit" ]
    then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL $name: got '$got' exit $gotExit, want '$want' exit $wantExit"
    fi
}

check "no password" "0" 0 juan
check "no directory on localhost:389" "2" 0 juan secreto

# The directory stand-in (stubs/) with its data file, stopped on exit.
dotnet build stubs -nologo -v q || exit 1
stubs/bin/Debug/net10.0/DirectorioAD stubs/directorio.ldif &
servidor=$!
trap 'kill $servidor' EXIT
for i in $(seq 50)
do
    (echo > /dev/tcp/127.0.0.1/389) 2> /dev/null && break
    sleep 0.2
done

check "user in two groups" "1Ventas|Compras|" 1 juan secreto
check "user in no group" "1" 1 ana secreto
check "wrong password" "0" 0 juan malo
check "login by dn, no sAMAccountName match" "0" 0 "CN=Juan Lopez,OU=Usuarios,DC=empresa,DC=local" secreto
check "parentheses in sAMAccountName" "1Ventas|" 1 "perez(2)" secreto
check "memberOf with no '='" "2" 0 luis secreto
check "memberOf with '=' and no ','" "2" 0 marta secreto

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
