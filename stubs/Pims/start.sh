#!/bin/bash
# Starts the PIMS stand-in (builds it first if needed) in the background; returns once its port answers.
cd "$(dirname "$0")"
PORT=$(sed -n 's/^Port=//p' pims.settings | tr -d '\r ')
up() { (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; }
up && { echo "PIMS stand-in already answering on localhost:$PORT"; exit 0; }
DLL=bin/Debug/net10.0/Pims.dll
if [ ! -f $DLL ] || [ -n "$(find Program.cs Pims.csproj pims.settings veterans.txt -newer $DLL)" ]; then
    dotnet build -v q -nologo Pims.csproj >build.log 2>&1 || { cat build.log; exit 1; }
fi
setsid nohup dotnet $DLL >pims.log 2>&1 </dev/null &
echo $! >pims.pid
for i in $(seq 1 60); do
    up && { echo "PIMS stand-in answering on localhost:$PORT (pid $(cat pims.pid))"; exit 0; }
    sleep 0.5
done
echo "PIMS stand-in did not answer on localhost:$PORT; see $(pwd)/pims.log"; exit 1
