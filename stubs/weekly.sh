#!/bin/sh
# Stand-in for the weekly batch file: appends a dated line to weekly.log.
echo "weekly batch ran $(date)" >> weekly.log
