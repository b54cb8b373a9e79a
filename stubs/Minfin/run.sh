#!/bin/bash
# Stand-in for the ministry's report reception site: builds and runs it in the foreground. run.sh <port> <login:password>...
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Minfin.csproj" -c Release -o "$here/bin/run" -v q --nologo >/dev/null
exec dotnet "$here/bin/run/Minfin.dll" "$@"
