#!/bin/sh
# Runs the duplicates finder that lies beside this script, with all the arguments given.
exec dotnet "$(dirname "$0")/dupfinder.dll" "$@"
