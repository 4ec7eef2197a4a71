#!/bin/bash
# Starts the whole back end on this machine, in dependency order (run as root after a build).
# Each block below is also the program's own start line (see README).
cd "$(dirname "$0")/.."
ROOT=$(pwd); RUN=$ROOT/run; mkdir -p $RUN/eventlog
export MONO_EVENTLOG_TYPE=local:$RUN/eventlog MONO_IOMAP=all
bin() { echo "$ROOT/$1/bin/Debug/net48"; }
service() { mono-service -l:$RUN/$1.lock -d:$(bin $2) $(bin $2)/$3; }

# MariaDB (LiveData's database)

# LiveData (020): /livedataauth 8105, /livedatapicture 8106, /stats 8107

# AD authentication (004): /authentication 8101
service adauth 004_DRANOTRAKernelADAuthenticationAD DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService.exe

# AD search (001): /search 8102
service adsearch 001_DRANOTRAKernelADSearchADSearchSe DRANOTRA.Kernel.AD.Search.ADSearchService.exe

# Calendar (011): /calendar 8103
service calendar 011_DRANOTRAKernelCalendarCalService DRANOTRA.Kernel.Calendar.CalService.exe

# Chat (014): /chat 8104
service chat 014_DRANOTRAKernelChatLPChatService DRANOTRA.Kernel.Chat.LPChatService.exe

# MPN host (006): /mpn/Service.svc 8108
service mpn 006_DRANOTRAFrontEndMPNService DRANOTRA.FrontEnd.MPN.Service.exe

# Push receiver (stubs/): prints what it is sent
mono $(bin stubs/PushReceiver)/PushReceiver.exe http://localhost:8109/ > $RUN/pushreceiver.log 2>&1 &
echo $! > $RUN/pushreceiver.pid

# Photo copier (009)

# Front end (007): http://localhost:8080/
