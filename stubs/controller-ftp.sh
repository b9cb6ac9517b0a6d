#!/usr/bin/env bash
# Stand-in for the paint controller's FTP server: Debian's pyftpdlib serving DIR on 127.0.0.1:21
# with the user and password that FileServicesFactory logs in with by default.
# Usage: stubs/controller-ftp.sh DIR   (as root, since port 21 is privileged)
set -euo pipefail
exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -d "$1" -u "Default User" -P "<ftp-password>"
