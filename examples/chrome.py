#!/usr/bin/env python3
"""Does Chrome's part: starts the built host under mono, sends each argument as one framed
request, prints each reply on a line, then sends a length of -1 and waits for the exit."""
import os
import struct
import subprocess
import sys

exe = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "bin", "Debug", "net48", "PTZDeviceConsole.exe")
host = subprocess.Popen(["mono", exe], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for request in sys.argv[1:]:
    body = request.encode("utf-8")
    host.stdin.write(struct.pack("<i", len(body)) + body)
    host.stdin.flush()
    length = struct.unpack("<i", host.stdout.read(4))[0]
    print(host.stdout.read(length).decode("utf-8"), flush=True)
host.stdin.write(struct.pack("<i", -1))
host.stdin.close()
sys.exit(host.wait())
